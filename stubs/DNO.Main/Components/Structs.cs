// Stand-in for the game's blob data structs: unit stats, size, health, projectile and tower data.
using Unity.Mathematics;
using Utility;
using static Utility.EnumsStorage;

namespace Components.Structs;

public struct UnitBaseData
{
    public WeaponType weaponType;
    public UnitType type;
    /// Seconds between attacks.
    public float attackRate;
    public float damage;
    public float minAttackRange;
    public float maxAttackRange;
    public float maxTargetSearchRange;
    public float rangeUnitDefendDetectionAngleHalf;
    public float rangeUnitSearchRangeDelta;
    public int powerLevel;

    public enum WeaponType { Blade, Pierce, Blunt, Magic }
}

public struct UnitSizeBaseData
{
    public UnitTowerSize UnitTowerSize;
    public float height;
    public float radius;
}

public struct HealthBaseData { public float maxHealth; }

public struct ProjectileData
{
    public bool explosive;
    public bool ignoreTargetsBehindObstacles;
    public float spread;
    public float2 shootPointOffset;
}

public struct TowerUnitModify { public float range; }

public struct PickableSpawnData
{
}
