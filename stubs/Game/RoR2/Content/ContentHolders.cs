// Stand-in for the game's static content holders (RoR2Content, DLC1Content, DLC4Content): each
// field holds the definition of the same name from StandIn.Content's fixed content set.
namespace RoR2
{
    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef Clover, LunarBadLuck, Syringe, MinionLeash, InvadingDoppelganger;
            /// <summary>
            /// First access runs StandIn.Content.Init. In the game these fields are set when the
            /// content packs load, not on first use.
            /// </summary>
            static Items() => StandIn.Content.Init();
        }

        public static class Equipment
        {
            public static EquipmentDef AffixRed, AffixBlue, AffixWhite, AffixPoison, AffixHaunted, AffixLunar;
            static Equipment() => StandIn.Content.Init();
        }

        public static class Buffs
        {
            public static BuffDef PermanentCurse, Nullified;
            static Buffs() => StandIn.Content.Init();
        }

        public static class Artifacts
        {
            public static ArtifactDef Bomb, EliteOnly, FriendlyFire, MixEnemy, SingleMonsterType, Swarms, WeakAssKnees, WispOnDeath;
            static Artifacts() => StandIn.Content.Init();
        }

        public static class DroneDefs
        {
            public static DroneDef Drone1 => StandIn.Content.Drone("Drone1Master");
            public static DroneDef Drone2 => StandIn.Content.Drone("Drone2Master");
            public static DroneDef FlameDrone => StandIn.Content.Drone("FlameDroneMaster");
            public static DroneDef MissileDrone => StandIn.Content.Drone("MissileDroneMaster");
            public static DroneDef EmergencyDrone => StandIn.Content.Drone("EmergencyDroneMaster");
            public static DroneDef MegaDrone => StandIn.Content.Drone("MegaDroneMaster");
        }
    }

    public static class DLC1Content
    {
        public static class Equipment
        {
            public static EquipmentDef EliteEarthEquipment, EliteVoidEquipment;
            static Equipment() => StandIn.Content.Init();
        }

        public static class DroneDefs
        {
            public static DroneDef DroneCommander => StandIn.Content.Drone("DroneCommanderMaster");
        }
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef HexCurse, RoamingItemDisable, SlipperyGround, IncreasedDifficulty, RandomDebuffOnInteract, Blindness,
                WeakAssHamstring, OutOfTPRadius, HexMountain, LowerHealing, HexHaunting, Mimicry, BarrierEnemiesOnKill, ShareItemsWithEnemies;
            static Items() => StandIn.Content.Init();
        }
    }
}
