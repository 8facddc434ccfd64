// Stand-in for Unity's UnityEngine.ResourceManagement async operation handles: status, result and a reference count.
using System;
using System.Collections;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None = 0,
        Succeeded = 1,
        Failed = 2
    }

    internal sealed class ResourceOperation
    {
        internal object result;
        internal AsyncOperationStatus status;
        internal Exception exception;
        internal int referenceCount = 1;
        internal event Action<ResourceOperation> completed;

        internal bool IsDone
        {
            get { return status != AsyncOperationStatus.None; }
        }

        internal void Complete(object result, Exception exception)
        {
            this.result = result;
            this.exception = exception;
            status = exception == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            Action<ResourceOperation> handlers = completed;
            completed = null;
            if (handlers != null)
            {
                handlers(this);
            }
        }

        internal void OnCompleted(Action<ResourceOperation> handler)
        {
            if (IsDone)
            {
                handler(this);
            }
            else
            {
                completed += handler;
            }
        }
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        internal readonly ResourceOperation operation;

        internal AsyncOperationHandle(ResourceOperation operation)
        {
            this.operation = operation;
        }

        public bool IsValid()
        {
            return operation != null && operation.referenceCount > 0;
        }

        object IEnumerator.Current { get { return null; } }

        bool IEnumerator.MoveNext()
        {
            return IsValid() && !operation.IsDone;
        }

        void IEnumerator.Reset()
        {
        }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal readonly ResourceOperation operation;

        internal AsyncOperationHandle(ResourceOperation operation)
        {
            this.operation = operation;
        }

        /// <summary>
        /// On an invalid handle these return None, the default value and null; Unity throws
        /// instead.
        /// </summary>
        public AsyncOperationStatus Status { get { return IsValid() ? operation.status : AsyncOperationStatus.None; } }
        public TObject Result { get { return IsValid() && operation.result is TObject value ? value : default(TObject); } }
        public Exception OperationException { get { return IsValid() ? operation.exception : null; } }

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (operation != null)
                {
                    operation.OnCompleted(op => value(new AsyncOperationHandle<TObject>(op)));
                }
            }
            // Does nothing here; Unity's -= removes the handler.
            remove
            {
            }
        }

        public bool IsValid()
        {
            return operation != null && operation.referenceCount > 0;
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle)
        {
            return new AsyncOperationHandle(handle.operation);
        }

        object IEnumerator.Current { get { return null; } }

        bool IEnumerator.MoveNext()
        {
            return IsValid() && !operation.IsDone;
        }

        void IEnumerator.Reset()
        {
        }
    }
}
