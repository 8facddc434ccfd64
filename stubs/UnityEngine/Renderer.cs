// Stand-in for Unity's Renderer: holds its materials, sorting and visibility; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materialsHeld = new Material[0];
        private bool materialInstanced;
        private readonly MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>
        /// Read-only here, while Unity's Renderer also lets the name be set.
        /// </summary>
        public string sortingLayerName
        {
            get { return SortingLayer.IDToName(sortingLayerID); }
        }

        /// <summary>
        /// Unity reports whether any camera sees the renderer; this stub counts any enabled
        /// renderer on an active object as visible unless forceRenderingOff is set.
        /// </summary>
        public bool isVisible
        {
            get { return enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy; }
        }

        /// <summary>
        /// Unity gives the world-space box of the drawn geometry; this base version gives a
        /// zero-size box at the transform's position.
        /// </summary>
        public virtual Bounds bounds
        {
            get { return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero); }
        }

        public Material sharedMaterial
        {
            get { return materialsHeld.Length > 0 ? materialsHeld[0] : null; }
            set
            {
                if (materialsHeld.Length == 0)
                {
                    materialsHeld = new Material[1];
                }
                materialsHeld[0] = value;
                materialInstanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materialsHeld.Clone(); }
            set
            {
                materialsHeld = value != null ? (Material[])value.Clone() : new Material[0];
                materialInstanced = false;
            }
        }

        public Material material
        {
            get
            {
                if (!materialInstanced && sharedMaterial != null)
                {
                    Material copy = new Material(sharedMaterial);
                    copy.name = sharedMaterial.name + " (Instance)";
                    materialsHeld[0] = copy;
                    materialInstanced = true;
                }
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                materialInstanced = true;
            }
        }

        internal Bounds WorldBounds(Bounds local)
        {
            if (transform == null)
            {
                return local;
            }
            Vector3 min = local.min;
            Vector3 max = local.max;
            Bounds world = new Bounds(transform.TransformPoint(min), Vector3.zero);
            world.Encapsulate(transform.TransformPoint(new Vector3(max.x, min.y, min.z)));
            world.Encapsulate(transform.TransformPoint(new Vector3(min.x, max.y, min.z)));
            world.Encapsulate(transform.TransformPoint(new Vector3(max.x, max.y, min.z)));
            world.Encapsulate(transform.TransformPoint(new Vector3(min.x, min.y, max.z)));
            world.Encapsulate(transform.TransformPoint(new Vector3(max.x, min.y, max.z)));
            world.Encapsulate(transform.TransformPoint(new Vector3(min.x, max.y, max.z)));
            world.Encapsulate(transform.TransformPoint(max));
            return world;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            propertyBlock.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.CopyFrom(propertyBlock);
        }
    }
}
