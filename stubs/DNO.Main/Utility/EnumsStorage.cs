// Stand-in for the game's enum storage: skill, fight-state, search-filter, path, map-cell, building and tower enums.
using System;

namespace Utility;

public static class EnumsStorage
{
    /// One name per skill, each its own bit. Ballistics tests raw values:
    /// 0x100000 = Meteor (falls from above, never re-aimed), 0x10000 = ImpactCast (aims at the base).
    [Flags]
    public enum UnitSkillType
    {
        None = 0, Heal = 1 << 0, Summon = 1 << 3, EnemyResurrection = 1 << 6, AllyResurrection = 1 << 9, Cocoon = 1 << 14,
        ImpactCast = 1 << 16, KamikazeSkill = 1 << 19, Meteor = 1 << 20, ForceCastSelt = 1 << 23,
    }

    public enum UnitSearchFilter { None = 0, Priority, Buildings, ForcePosition, Units }

    [Flags]
    public enum UnitFightStates
    {
        None = 0, FightState = 1 << 0, FightTarget = 1 << 1, InFight = 1 << 2, Cast = 1 << 3, CastInProgress = 1 << 4,
        PursueTarget = 1 << 5, PatrolPursueTarget = 1 << 6, MoveAttack = 1 << 7, MoveHold = 1 << 8, NoGoAttack = 1 << 9,
        CantUseForceAttack = 1 << 10, NavigationInProgress = 1 << 11, SearchResolutionHalf = 1 << 12, UnreachableTarget = 1 << 13,
    }

    public enum PathRequestStatus { Idle, NoTarget, TargetFound, Canceled }

    [Flags]
    public enum GlobalMapCellFlags { None = 0, HasUnitsOrObstacle = 1, Unreachable = 2, Invalid = 4 }

    public enum BuildingType { Other, Wall }

    public enum UnitTowerSize { None, Small, Middle, Big }
}

/// Row index of the armour/weapon matrix (see UtilityMethods.GetArmorWeaponMatrixIndex).
public enum ArmorType { Unarmored, Light, Heavy }

public enum UnitType { Regular, DyingRipperGuy, DyingSprinter, KamikazeGhostBird, KamikazePsy }

public enum SpellType { None, KamikazeSkill }
