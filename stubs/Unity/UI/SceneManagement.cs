// Stand-in for UnityEngine.SceneManagement (the engine is not available here): one active scene at a time; the
// host changes it with SceneManager.HostLoadScene, which raises activeSceneChanged and sceneLoaded as a single-mode
// load does. Objects are not torn down by it: the host keeps or rebuilds its own world.
using System;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal int m_Handle;
        internal string m_Name;

        public int handle => m_Handle;
        public string name => m_Name;

        public bool IsValid() => m_Handle != 0;

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        static int s_NextHandle = 1;
        static Scene s_Active = new Scene { m_Handle = s_NextHandle++, m_Name = "Untitled" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => s_Active;

        /// <summary>Host API: the game loads the named scene (single mode).</summary>
        public static Scene HostLoadScene(string name)
        {
            Scene previous = s_Active;
            s_Active = new Scene { m_Handle = s_NextHandle++, m_Name = name ?? "" };
            activeSceneChanged?.Invoke(previous, s_Active);
            sceneLoaded?.Invoke(s_Active, LoadSceneMode.Single);
            return s_Active;
        }
    }
}
