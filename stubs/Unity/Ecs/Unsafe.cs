// Stand-in for Unity.Collections.LowLevel.Unsafe: the thread-index attribute jobs carry.
using System;

namespace Unity.Collections.LowLevel.Unsafe;

/// The stand-in runs jobs on the calling thread, so such fields are set to 0.
[AttributeUsage(AttributeTargets.Field)] public sealed class NativeSetThreadIndexAttribute : Attribute { }
