// Stand-in for UnityEngine's Resources and Animator (the engine is not available here): the game's resource
// folders are not here, so Load finds only what the host registered (Resources.HostRegister); FindObjectsOfTypeAll
// walks the live objects, inactive ones included. An Animator only holds the parameters set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Object> s_Builtin = new Dictionary<string, Object>();

        /// <summary>Host API: makes an asset loadable under a Resources path.</summary>
        public static void HostRegister(string path, Object asset) => s_Registered[path] = asset;

        public static Object Load(string path) => s_Registered.TryGetValue(path, out var o) && o ? o : null;

        public static T Load<T>(string path) where T : Object => Load(path) as T;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.Enumerate(typeof(T), true)) list.Add((T)o);
            return list.ToArray();
        }

        /// <summary>The engine's built-in assets; here only their names exist.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!s_Builtin.TryGetValue(path, out var o) || !o)
            {
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                s_Builtin[path] = o;
            }
            return o as T;
        }
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => m_Bools[name] = value;
    }
}
