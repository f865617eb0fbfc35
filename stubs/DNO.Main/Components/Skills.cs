// Stand-in for the game's unit skills: per-skill settings (kept in the SkillsContainer) and cooldown/active components.
using Unity.Entities;
using Unity.Mathematics;
using static Utility.EnumsStorage;

namespace Components.Skills;

public struct SkillsData : IComponentData
{
    public UnitSkillType autoCastSkills;
    public UnitSkillType blockedPerUnitSkills;
    /// Seconds left before the unit may start another skill.
    public float castBetweenSkillsCooldown;
    public bool AutoCastEnabled(UnitSkillType skill) => (autoCastSkills & skill) != 0;
}

public struct HealerSkill { public float castRangeMax; public float cooldown; }
public struct SummonSkill { public float castRangeMax; public float cooldown; }
public struct EnemyResurrectionSkill { public float castRangeMax; public float cooldown; }
public struct PlayerResurrectionSkill { public float castRangeMax; public float cooldown; }
public struct MeteorCastSkill { public float castRangeMax; public float castRangeMin; public float cooldown; }
public struct CocoonSkill { public float castRangeMax; public float cocoonRadius; public float cooldown; }
public struct CavalrySkill { public float activationSpeed; }
public struct BerserkSkill { public float attackSpeedMultiplier; }
public struct RageSkill { public float attackSpeedMultiplier; }
public struct LastStandSkill { public float attackSpeedMultiplier; }

public struct KamikazeSkill
{
    public float attenuationCoefficient;
    public float damage;
    public float radius;
    /// Key of the explosion effect in PrefabsMapSingleton.prefabsMap.
    public int effect;
}

public enum CocoonState { InWaiting, Active }

/// Cooldown components: present while the skill recharges; cooldown = seconds left.
public struct HealSkillData : IComponentData { public float cooldown; public HealSkillData(float cooldown) => this.cooldown = cooldown; }
public struct EnemyResurrectionSkillData : IComponentData { public float cooldown; public EnemyResurrectionSkillData(float cooldown) => this.cooldown = cooldown; }
public struct PlayerResurrectionSkillData : IComponentData { public float cooldown; public PlayerResurrectionSkillData(float cooldown) => this.cooldown = cooldown; }

public struct SummonSkillData : IComponentData
{
    public float cooldown;
    public float2 targetPoint;
    public SummonSkillData(float cooldown, float2 targetPoint) { this.cooldown = cooldown; this.targetPoint = targetPoint; }
}

public struct MeteorCastSkillData : IComponentData
{
    public float cooldown;
    public float2 targetPoint;
    public MeteorCastSkillData(float cooldown, float2 targetPoint) { this.cooldown = cooldown; this.targetPoint = targetPoint; }
}

public struct CocoonSkillData : IComponentData
{
    public float cooldown;
    public CocoonState state;
    public CocoonSkillData(float cooldown, CocoonState state) { this.cooldown = cooldown; this.state = state; }
    public bool IsInActiveState() => state == CocoonState.Active;
}

public struct CavalrySkillData : IComponentData
{
    public bool charging;
    public CavalrySkillData(bool charging) => this.charging = charging;
}

public struct BerserkSkillData : IComponentData
{
    public float activeTimeLeft;
    public bool IsInActiveState() => activeTimeLeft > 0f;
}

public struct RageSkillData : IComponentData
{
    public float activeTimeLeft;
    public bool IsInActiveState() => activeTimeLeft > 0f;
}

public struct LastStandSkillData : IComponentData { }
public struct CocoonCaster : IComponentData { }
public struct EnemyResurrector : IComponentData { }
public struct Healer : IComponentData { }
public struct MeteorCaster : IComponentData { }
public struct PlayerResurrector : IComponentData { }
public struct Summoner : IComponentData { }
