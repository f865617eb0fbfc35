// Stand-in for the game's singleton components, shared-container tags, queue trackers and direct-control state.
using ScriptableObjectDefinitions;
using Unity.Collections;
using Unity.Entities;
using Utility;
using Utility.NativeContainers;

namespace Components.SingletonComponents
{
    public struct GameRunningSingleton : IComponentData { }
    public struct CurrentSessionTimeSingleton : IComponentData { public float elapsedTime; }

    public struct CurrentSettingsSingleton : IComponentData
    {
        public GlobalSettings globalSettings;
        public struct GlobalSettings { public GameWorldSettings data; }
    }

    /// Prefab entities by id (effects, pickables, summons).
    public struct PrefabsMapSingleton : IComponentData { public NativeParallelHashMap<int, Entity> prefabsMap; }
    public struct ThreadRandomSingleton : IComponentData { public ThreadRandom Random; }
}

namespace Components.SharedContainerSingletons
{
    public struct GlobalMapFriendlySingleton : IComponentData { }
    public struct GlobalMapEnemySingleton : IComponentData { }
    public struct SkillsContainerSingleton : IComponentData { }

    public struct ResearchContainerSingleton : IComponentData
    {
        public ResearchContainer container;
        public static explicit operator SharedNativeHandler<ResearchContainer>(ResearchContainerSingleton s) => new(s.container);
    }
}

namespace Components.NativeContainerTrackers
{
    public struct PathRequestQueue { }
    public struct PathRequestQueueEnemy { }
}

namespace Components.DirectUnitControl
{
    public struct UnitDirectControlState : IComponentData { }
}
