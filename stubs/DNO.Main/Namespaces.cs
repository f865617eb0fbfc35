// Stand-in for game namespaces that the plug-in imports but uses nothing from.
namespace DNO.DebugAndSettings
{
    internal struct Placeholder { }
}

namespace Pathfinding
{
    internal struct Placeholder { }
}

namespace Components.ComponentExtensions
{
    internal struct Placeholder { }
}
