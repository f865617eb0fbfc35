// Stand-in for the game's world settings asset: wave melee search shape and the armour/weapon damage matrix.
using Unity.Collections;
using Unity.Mathematics;

namespace ScriptableObjectDefinitions
{
    public struct GameWorldSettings
    {
        public WaveMeleeEnemySettings waveMeleeEnemySettings;
        /// Row = armour type, column = weapon type (see UtilityMethods.GetArmorWeaponMatrixIndex).
        public NativeArray<float> armorWeaponMatrixNative;

        public struct WaveMeleeEnemySettings
        {
            public float searchRadiusOverride;
            public float2 searchRect;
        }
    }
}

namespace ScriptableObjectDefinitions.Structs
{
    internal struct Placeholder { }
}
