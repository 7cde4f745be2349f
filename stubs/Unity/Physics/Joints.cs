// Stand-in for UnityEngine's ConfigurableJoint (the engine is not available here): src only finds and removes it;
// the stand-in solver does not constrain bodies by it.
namespace UnityEngine
{
    public class ConfigurableJoint : Component { }
}
