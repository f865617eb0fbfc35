// Stand-in for the game's system groups (simulation order: physics, fight, path finding).
using Unity.Entities;

namespace Systems.ComponentSystemGroups;

public class PhysicsSystemsGroup : ComponentSystemGroup { }
public class FightGroup : ComponentSystemGroup { }
public class PathFindingGroup : ComponentSystemGroup { }
