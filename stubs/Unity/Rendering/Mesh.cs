// Stand-in for UnityEngine's Mesh (the engine is not available here): a real holder of vertex data; normals and
// bounds are really recalculated; blend shape frames are kept by name.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Color[] m_Colors = new Color[0];
        int[] m_Triangles = new int[0];
        Bounds m_Bounds;
        List<BlendShape> m_BlendShapes = new List<BlendShape>();

        sealed class BlendShape
        {
            public string name;
            public float weight;
            public Vector3[] deltaVertices, deltaNormals, deltaTangents;
        }

        public Mesh() { }

        /// <summary>
        /// The format is only stored: Unity refuses more than 65535 vertices under UInt16 indices,
        /// but this stub takes any count.
        /// </summary>
        public IndexFormat indexFormat { get; set; }

        public bool isReadable => true;

        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_Uv.Clone();
            set => m_Uv = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public Color[] colors
        {
            get => (Color[])m_Colors.Clone();
            set => m_Colors = value != null ? (Color[])value.Clone() : new Color[0];
        }

        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set
            {
                // Unity rejects indices that point past the vertex array and keeps the old
                // triangles; the stub stores them unchecked, and RecalculateNormals then throws on
                // such an index.
                m_Triangles = value != null ? (int[])value.Clone() : new int[0];
                RecalculateBounds();
            }
        }

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += face;
                n[b] += face;
                n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        public int blendShapeCount => m_BlendShapes.Count;

        public string GetBlendShapeName(int shapeIndex) => m_BlendShapes[shapeIndex].name;

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // Unity adds a further frame to an existing shape of the same name, provided weights
            // increase; this stub keeps one frame per shape and throws on a second, comparing
            // names without regard to case.
            foreach (var s in m_BlendShapes)
                if (string.Equals(s.name, shapeName, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("A blend shape named " + shapeName + " already exists.");
            m_BlendShapes.Add(new BlendShape
            {
                name = shapeName,
                weight = frameWeight,
                deltaVertices = deltaVertices,
                deltaNormals = deltaNormals,
                deltaTangents = deltaTangents
            });
        }

        internal override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.m_BlendShapes = new List<BlendShape>(m_BlendShapes);
            return copy;
        }
    }
}
