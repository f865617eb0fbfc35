// Stand-in for the game's unit prefabs: stats of the scenario's unit kinds (ranges, size, health, damage, power, skills).
using System;
using Components.Structs;
using Utility;
using static Utility.EnumsStorage;

namespace Game;

public sealed class UnitKind
{
    public enum Roles { None, Melee, Ranged, Caster }

    /// Horizontal speed of fired projectiles (AttackCooldown.fixedProjectileSpeed).
    public const float ProjectileSpeed = 12f;
    public Roles Role;
    public bool Citizen, Heals, Raises;
    public UnitBaseData Unit;
    public UnitSizeBaseData Size;
    public ProjectileData Projectile;
    public ArmorType Armor;
    public float MaxHealth, Speed, CastRange, Cooldown;

    public static UnitKind Get(string kind) => kind switch
    {
        "melee" => new()
        {
            Role = Roles.Melee, Armor = ArmorType.Light, MaxHealth = 100f, Speed = 3.5f,
            Unit = Stats(UnitBaseData.WeaponType.Blade, rate: 1f, damage: 12f, min: 0f, max: 1.2f, search: 10f, power: 5),
            Size = new() { UnitTowerSize = UnitTowerSize.Small, height = 1.8f, radius = 0.5f },
        },
        "ranged" => new()
        {
            Role = Roles.Ranged, Armor = ArmorType.Unarmored, MaxHealth = 70f, Speed = 3.2f,
            Unit = Stats(UnitBaseData.WeaponType.Pierce, rate: 1.5f, damage: 9f, min: 4f, max: 14f, search: 18f, power: 6),
            Size = new() { UnitTowerSize = UnitTowerSize.Small, height = 1.7f, radius = 0.4f },
            Projectile = new() { spread = 0.5f, shootPointOffset = new(0f, 1f) },
        },
        "healer" => new()
        {
            Role = Roles.Caster, Heals = true, Armor = ArmorType.Unarmored, MaxHealth = 60f, Speed = 3f, CastRange = 10f, Cooldown = 3f,
            Unit = Stats(UnitBaseData.WeaponType.Magic, rate: 2f, damage: 0f, min: 0f, max: 0f, search: 12f, power: 4),
            Size = new() { UnitTowerSize = UnitTowerSize.Small, height = 1.7f, radius = 0.4f },
        },
        "resurrector" => new()
        {
            Role = Roles.Caster, Raises = true, Armor = ArmorType.Light, MaxHealth = 80f, Speed = 3f, CastRange = 12f, Cooldown = 6f,
            Unit = Stats(UnitBaseData.WeaponType.Magic, rate: 2f, damage: 0f, min: 0f, max: 0f, search: 14f, power: 8),
            Size = new() { UnitTowerSize = UnitTowerSize.Small, height = 1.8f, radius = 0.45f },
        },
        "citizen" => new()
        {
            Citizen = true, Armor = ArmorType.Unarmored, MaxHealth = 40f, Speed = 2.5f,
            Size = new() { UnitTowerSize = UnitTowerSize.Small, height = 1.6f, radius = 0.4f },
        },
        _ => throw new ArgumentException("unknown unit kind: " + kind),
    };

    static UnitBaseData Stats(UnitBaseData.WeaponType weapon, float rate, float damage, float min, float max, float search, int power) => new()
    {
        weaponType = weapon, type = UnitType.Regular, attackRate = rate, damage = damage, minAttackRange = min, maxAttackRange = max,
        maxTargetSearchRange = search, rangeUnitDefendDetectionAngleHalf = 60f, powerLevel = power,
    };
}
