// Stand-in for Unity's ResourceManager: hands out operation handles and counts their references.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement
{
    public class ResourceManager
    {
        public AsyncOperationHandle Acquire(AsyncOperationHandle handle)
        {
            if (handle.IsValid())
            {
                handle.operation.referenceCount++;
            }
            return handle;
        }

        public AsyncOperationHandle<TObject> CreateCompletedOperation<TObject>(TObject result, string errorMsg)
        {
            ResourceOperation operation = new ResourceOperation();
            operation.Complete(result, string.IsNullOrEmpty(errorMsg) ? null : new Exception(errorMsg));
            return new AsyncOperationHandle<TObject>(operation);
        }

        /// <summary>
        /// Every request here fails at once, with an argument error for a null location; Unity
        /// finds a provider and loads the resource.
        /// </summary>
        public AsyncOperationHandle<TObject> ProvideResource<TObject>(IResourceLocation location)
        {
            ResourceOperation operation = new ResourceOperation();
            Exception failure = location == null
                ? new ArgumentNullException(nameof(location))
                : new InvalidOperationException("No resource provider can provide a " + typeof(TObject).Name + " for this location.");
            operation.Complete(null, failure);
            return new AsyncOperationHandle<TObject>(operation);
        }

        internal void Release(AsyncOperationHandle handle)
        {
            if (!handle.IsValid())
            {
                throw new InvalidOperationException("Attempting to release an invalid operation handle.");
            }
            handle.operation.referenceCount--;
        }
    }
}
