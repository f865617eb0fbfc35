// Stand-in for Unity.Burst: nothing is compiled ahead, so the namespace only needs to exist.
namespace Unity.Burst;

sealed class BurstPlaceholder { }
