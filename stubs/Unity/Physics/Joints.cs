// Stand-in for UnityEngine's joints that src uses (the engine is not available here): they hold their settings
// and body link; the stand-in solver does not constrain bodies by them.
namespace UnityEngine
{
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    public class ConfigurableJoint : Joint { }
}
