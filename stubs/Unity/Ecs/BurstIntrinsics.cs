// Stand-in for Unity.Burst.Intrinsics: only the namespace is used.
namespace Unity.Burst.Intrinsics;

sealed class IntrinsicsPlaceholder { }
