// Stand-in for UnityEngine's script attributes that src uses (the engine is not available here):
// DefaultExecutionOrder is honoured by EngineLoop.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
