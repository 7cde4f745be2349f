// Stand-in for UnityEngine's Screen and Cursor (the engine is not available here): there is no window; the screen
// size is a value the host may set (Screen.HostSetSize), the cursor state only holds what was set.
namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>Host API: the size of the (absent) game window in pixels.</summary>
        public static void HostSetSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
