// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock (the engine is not available here): nothing
// is drawn; a material holds the properties, keywords and tags set on it; PropertyToID is a real name table.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// No member here writes s_Globals, so GetGlobalFloat gives 0 and GetGlobalColor gives
        /// default(Color) (all zeros) for every name, where Unity returns what
        /// Shader.SetGlobalFloat or SetGlobalColor last stored.
        /// </summary>
        static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();

        Shader() { }

        /// <summary>The stand-in knows every shader by name: each name gets one Shader object.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Shaders)
            {
                if (!s_Shaders.TryGetValue(name, out var s) || !s)
                {
                    s = new Shader { name = name };
                    s_Shaders[name] = s;
                }
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    id = s_Names.Count;
                    s_Names.Add(name);
                    s_Ids[name] = id;
                }
                return id;
            }
        }

        public static float GetGlobalFloat(string name) => s_Globals.TryGetValue(PropertyToID(name), out var v) && v is float f ? f : 0f;

        public static Color GetGlobalColor(string name) => s_Globals.TryGetValue(PropertyToID(name), out var v) && v is Color c ? c : default;

        /// <summary>The render queue a material takes when it sets none.</summary>
        public int renderQueue => 2000;
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_Props = new Dictionary<int, object>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            m_RenderQueue = source.m_RenderQueue;
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : (shader != null ? shader.renderQueue : 2000);
            set => m_RenderQueue = value;
        }

        public Color color
        {
            get => GetColor(HasSet("_BaseColor") && !HasSet("_Color") ? "_BaseColor" : "_Color");
            // Unity writes only the shader's main colour property (_Color, or the one marked
            // [MainColor]); with no real shader to ask, the stub writes both _Color and
            // _BaseColor.
            set { SetColor("_Color", value); SetColor("_BaseColor", value); }
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset("_MainTex");
            set => SetTextureOffset("_MainTex", value);
        }

        public Vector2 mainTextureScale
        {
            get => m_Props.TryGetValue(Shader.PropertyToID("_MainTex_Scale"), out var v) ? (Vector2)v : Vector2.one;
            set => m_Props[Shader.PropertyToID("_MainTex_Scale")] = value;
        }

        bool HasSet(string name) => m_Props.ContainsKey(Shader.PropertyToID(name));

        /// <summary>A stand-in shader declares every property asked of it.</summary>
        public bool HasProperty(string name) => shader != null;
        public bool HasProperty(int nameID) => shader != null;

        T Get<T>(int id, T fallback) => m_Props.TryGetValue(id, out var v) && v is T t ? t : fallback;

        public void SetFloat(string name, float value) => m_Props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_Props[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID)
        {
            if (!m_Props.TryGetValue(nameID, out var v)) return 0f;
            return v is int i ? i : v is float f ? f : 0f;
        }

        public void SetColor(string name, Color value) => m_Props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Props[nameID] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), default(Color));
        public Color GetColor(int nameID) => Get(nameID, default(Color));

        public void SetTexture(string name, Texture value) => m_Props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_Props[nameID] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);

        public void SetTextureOffset(string name, Vector2 value) => m_Props[Shader.PropertyToID(name + "_Offset")] = value;
        Vector2 GetTextureOffset(string name) => Get(Shader.PropertyToID(name + "_Offset"), Vector2.zero);

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;

        /// <summary>Nothing is drawn here; the pass is "set" and reported usable.</summary>
        public bool SetPass(int pass) => shader != null;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            foreach (var p in mat.m_Props) m_Props[p.Key] = p.Value;
            foreach (var k in mat.m_Keywords) m_Keywords.Add(k);
            foreach (var t in mat.m_Tags) m_Tags[t.Key] = t.Value;
        }

        internal override Object CloneObject()
        {
            return new Material(this);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_Props = new Dictionary<int, object>();

        public void Clear() => m_Props.Clear();

        public void SetFloat(string name, float value) => m_Props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_Props[nameID] = value;
        public void SetColor(string name, Color value) => m_Props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Props[nameID] = value;
        public void SetTexture(string name, Texture value) => m_Props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_Props[nameID] = value;

        public float GetFloat(string name) => m_Props.TryGetValue(Shader.PropertyToID(name), out var v) && v is float f ? f : 0f;
        public Color GetColor(string name) => m_Props.TryGetValue(Shader.PropertyToID(name), out var v) && v is Color c ? c : default;
        public Texture GetTexture(string name) => m_Props.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;

    }
}
