// Stand-in for UnityEngine's Renderer family and MeshFilter (the engine is not available here): nothing is drawn;
// renderers hold their materials and settings; world bounds are really computed from the mesh and the transform;
// .material / .mesh hand out per-object copies as the engine does.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>The first material, copied for this renderer on first access (as the engine does).</summary>
        public Material material
        {
            get
            {
                Material[] mats = materials;
                return mats.Length > 0 ? mats[0] : null;
            }
            set => sharedMaterial = value;
        }

        bool[] m_Owned = new bool[0];

        public Material[] materials
        {
            get
            {
                if (m_Owned.Length != m_Materials.Length) Array.Resize(ref m_Owned, m_Materials.Length);
                for (int i = 0; i < m_Materials.Length; i++)
                {
                    if (m_Owned[i] || m_Materials[i] == null) continue;
                    var copy = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                    m_Materials[i] = copy;
                    m_Owned[i] = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set
            {
                m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
                m_Owned = new bool[m_Materials.Length];
            }
        }

        /// <summary>The local-space box this renderer covers; the mesh's bounds by default.</summary>
        internal virtual Bounds LocalBoundsForWorld
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        /// <summary>World-space axis-aligned box around the local bounds, through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBoundsForWorld;
                Vector3 c = lb.center, e = lb.extents;
                Vector3 first = transform.TransformPoint(c + new Vector3(-e.x, -e.y, -e.z));
                var result = new Bounds(first, Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                    result.Encapsulate(transform.TransformPoint(c + corner));
                }
                return result;
            }
        }

        internal override Component CloneComponent()
        {
            var c = (Renderer)base.CloneComponent();
            c.m_Materials = (Material[])m_Materials.Clone();
            c.m_Owned = new bool[m_Materials.Length];
            return c;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        float[] m_BlendWeights = new float[0];

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override Bounds LocalBoundsForWorld => localBounds;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            if (index >= m_BlendWeights.Length) Array.Resize(ref m_BlendWeights, index + 1);
            m_BlendWeights[index] = value;
        }

        internal override Component CloneComponent()
        {
            var c = (SkinnedMeshRenderer)base.CloneComponent();
            c.m_BlendWeights = (float[])m_BlendWeights.Clone();
            return c;
        }
    }

    /// <summary>
    /// Adds only a tint, so bounds here come from a MeshFilter mesh, or an empty box at the
    /// transform when there is none. Unity instead bounds a sprite renderer by its sprite.
    /// </summary>
    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    /// <summary>
    /// As with the sprite renderer, bounds use a MeshFilter mesh or an empty box. Unity bounds a
    /// line renderer by its positions, and the trail renderer below by its trail.
    /// </summary>
    public class LineRenderer : Renderer { }

    public class TrailRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Owned;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set { m_Mesh = value; m_Owned = false; }
        }

        /// <summary>The mesh, copied for this filter on first access (as the engine does).</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null)
                {
                    m_Mesh = new Mesh();
                    m_Owned = true;
                }
                else if (!m_Owned)
                {
                    m_Mesh = (Mesh)m_Mesh.CloneObject();
                    m_Mesh.name += " Instance";
                    m_Owned = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Owned = true; }
        }
    }
}
