// Stand-in for the game's Zorro.Core singleton base (the game is not available here):
// a MonoBehaviour that becomes the static Instance when it wakes; the host may also set Instance.
using UnityEngine;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; set; }

        protected virtual void Awake()
        {
            if (Instance == null)
            {
                Instance = (T)this;
            }
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
