// Stand-in for the game's fight-order components: patrol, queued commands, cast targets and the fight-state flags.
using Unity.Entities;
using Unity.Mathematics;
using static Utility.EnumsStorage;

namespace Components.RawComponents.FightComponents
{
    public struct InPatrol : IComponentData { public int currentIndex; }
    public struct UnitQueueCommand : IBufferElementData { public float2 point; }

    /// The unit's fight-state flags, stored on the unit; read and written through an Accessor.
    public struct UnitFightState : IComponentData
    {
        public UnitFightStates flags;
        int _switchFrame;

        public void AddState(UnitFightStates state) => flags |= state;
        public void RemoveState(UnitFightStates state) => flags &= ~state;

        public struct Accessor
        {
            ComponentDataFromEntity<UnitFightState> _states;

            public static Accessor InitializeAccessor(SystemBase system, bool isReadOnly) =>
                new() { _states = system.GetComponentDataFromEntity<UnitFightState>(isReadOnly) };

            /// A switch is open from BeginStateSwitch to EndStateSwitch within one frame.
            public bool StateSwitchInProgress(Entity e) =>
                _states.HasComponent(e) && _states[e]._switchFrame == UnityEngine.Time.frameCount + 1;

            public UnitFightState BeginStateSwitch(Entity e)
            {
                if (!_states.HasComponent(e)) return default;
                var stored = _states[e];
                var current = stored;
                current._switchFrame = 0;
                stored._switchFrame = UnityEngine.Time.frameCount + 1;
                _states[e] = stored;
                return current;
            }

            /// keepOpen leaves the switch open (the caller ends it later in the same frame).
            public void EndStateSwitch(Entity e, ref UnitFightState state, bool keepOpen = false)
            {
                if (!_states.HasComponent(e)) return;
                state._switchFrame = keepOpen ? UnityEngine.Time.frameCount + 1 : 0;
                _states[e] = state;
            }
        }
    }
}

namespace Components.RawComponents.CastSkillsComponents
{
    public struct CastTarget : IComponentData
    {
        public Entity target;
        public UnitSkillType skillType;
        public CastTarget(Entity target, UnitSkillType skillType) { this.target = target; this.skillType = skillType; }
    }

    public struct InForceCast : IComponentData
    {
        public Entity target;
        public UnitSkillType skillType;
        public float2 targetPoint;
    }
}

namespace Components.RawComponents.ResearchComponents
{
    public struct ResearchHealthAffectData : IComponentData { }
    public struct ResearchProjectileAffectData : IComponentData { }
    public struct ResearchTowerData : IComponentData { }
    public struct ResearchUnitAffectData : IComponentData { }
}
