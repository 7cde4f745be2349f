// Stand-in for Unity.Collections (the engine is not available here): the allocator kinds that native buffers
// are made with; managed memory stands in for them.
namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}
