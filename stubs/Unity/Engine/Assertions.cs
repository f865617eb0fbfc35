// Stand-in for UnityEngine.Assertions: imported by the plug-in, nothing used.
namespace UnityEngine.Assertions;

internal static class Placeholder { }
