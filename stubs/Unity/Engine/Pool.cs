// Stand-in for UnityEngine.Pool: imported by the plug-in, nothing used.
namespace UnityEngine.Pool;

internal static class Placeholder { }
