// Stand-in for UnityEngine.UIElements: imported by the plug-in, nothing used.
namespace UnityEngine.UIElements;

internal static class Placeholder { }
