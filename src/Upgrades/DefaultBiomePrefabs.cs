/*
 * Holds the built-in region tables: one maps each Heightmap.Biome to the equipment prefab names
 * that belong to it, the other maps it to its trophy prefab names. Every value is one
 * comma-separated string with no spaces, so a consumer must split it before matching names. Both
 * tables have the same nine keys, Meadows through DeepNorth plus Ocean, so a lookup for any of
 * these biomes returns a string in either table.
 */
using System.Collections.Generic;

namespace ForgeOfDestiny.Upgrades
{
    /// <summary>
    /// Both tables are built once, on first use of the class, and this class never writes to them.
    /// Names inside each entry are in ordinal alphabetical order, and no code here depends on that
    /// order.
    /// </summary>
    internal static class DefaultBiomePrefabs
    {
        /// <summary>
        /// Exposed as IReadOnlyDictionary, so this type offers lookups but no Add or set, and the
        /// static readonly field keeps the reference fixed. The initializer uses indexer
        /// assignments, so a repeated biome key would silently overwrite the earlier entry instead
        /// of throwing. A biome that is not listed makes the indexer throw KeyNotFoundException, so
        /// lookups with arbitrary biomes need TryGetValue. Ocean is present, but its string is
        /// empty.
        /// </summary>
        internal static readonly IReadOnlyDictionary<Heightmap.Biome, string> Equipment =
            new Dictionary<Heightmap.Biome, string>
            {
                [Heightmap.Biome.Meadows] = "ArmorLeatherChest,ArmorLeatherLegs,ArmorRagsChest,ArmorRagsLegs,AxeFlint,AxeStone,Bow,CapeDeerHide,Club,Cultivator,Hammer,HelmetCelebration,HelmetLeather,Hoe,KnifeFlint,Scythe,ShieldWood,ShieldWoodTower,Shovel,SledgeStagbreaker,SpearFlint,SwordWood",
                [Heightmap.Biome.BlackForest] = "ArmorBerserkerChest,ArmorBerserkerLegs,ArmorBronzeChest,ArmorBronzeLegs,ArmorTrollLeatherChest,ArmorTrollLeatherLegs,AtgeirBronze,AxeBronze,AxeEarly,BowFineWood,CapeOdin,CapeTrollHide,FistBjornClaw,HelmetBerserkerHood,HelmetBronze,HelmetFishingHat,HelmetOdin,HelmetTrollLeather,KnifeCopper,MaceBronze,PickaxeBronze,ShieldBoneTower,ShieldBronzeBuckler,SpearBronze,SwordBronze",
                [Heightmap.Biome.Swamp] = "ArmorIronChest,ArmorIronLegs,ArmorRootChest,ArmorRootLegs,AtgeirIron,AxeIron,Battleaxe,BowHuntsman,HelmetIron,HelmetRoot,KnifeChitin,MaceIron,PickaxeIron,ShieldBanded,ShieldIronBuckler,ShieldIronTower,ShieldRoots,SledgeIron,SpearElderbark,SwordIron",
                [Heightmap.Biome.Mountain] = "ArmorFenringChest,ArmorFenringLegs,ArmorWolfChest,ArmorWolfLegs,BattleaxeCrystal,BowDraugrFang,CapeWolf,FistFenrirClaw,HelmetDrake,HelmetFenring,KnifeSilver,MaceSilver,ShieldSerpentscale,ShieldSilver,SpearWolfFang,SwordSilver",
                [Heightmap.Biome.Plains] = "ArmorBerserkerUndeadChest,ArmorBerserkerUndeadLegs,ArmorLoxChest,ArmorLoxLegs,ArmorPaddedCuirass,ArmorPaddedGreaves,AtgeirBlackmetal,AxeBlackMetal,BattleaxeBlackmetal,CapeLinen,CapeLox,FistBjornUndeadClaw,HelmetBerserkerUndead,HelmetLox,HelmetPadded,KnifeBlackMetal,MaceNeedle,ShieldBlackmetal,ShieldBlackmetalTower,SwordBlackmetal",
                [Heightmap.Biome.Mistlands] = "ArmorCarapaceChest,ArmorCarapaceLegs,ArmorMageChest,ArmorMageLegs,AtgeirHimminAfl,AxeJotunBane,BattleaxeSkullSplittur,BowSpineSnap,CapeFeather,CrossbowArbalest,HelmetCarapace,HelmetMage,KnifeSkollAndHati,PickaxeBlackMetal,ShieldCarapace,ShieldCarapaceBuckler,SledgeDemolisher,SpearCarapace,StaffFireball,StaffIceShards,StaffShield,StaffSkeleton,SwordMistwalker,THSwordKrom",
                [Heightmap.Biome.AshLands] = "ArmorAshlandsMediumChest,ArmorAshlandsMediumlegs,ArmorFlametalChest,ArmorFlametalLegs,ArmorMageChest_Ashlands,ArmorMageLegs_Ashlands,AxeBerzerkr,AxeBerzerkrBlood,AxeBerzerkrLightning,AxeBerzerkrNature,BowAshlands,BowAshlandsBlood,BowAshlandsRoot,BowAshlandsStorm,CapeAsh,CapeAsksvin,CrossbowRipper,CrossbowRipperBlood,CrossbowRipperLightning,CrossbowRipperNature,HelmetAshlandsMediumHood,HelmetFlametal,HelmetMage_Ashlands,MaceEldner,MaceEldnerBlood,MaceEldnerLightning,MaceEldnerNature,ShieldFlametal,ShieldFlametalTower,SpearSplitner,SpearSplitner_Blood,SpearSplitner_Lightning,SpearSplitner_Nature,StaffClusterbomb,StaffGreenRoots,StaffLightning,StaffRedTroll,SwordDyrnwyn,SwordNiedhogg,SwordNiedhoggBlood,SwordNiedhoggLightning,SwordNiedhoggNature,THSwordSlayer,THSwordSlayerBlood,THSwordSlayerLightning,THSwordSlayerNature",
                [Heightmap.Biome.DeepNorth] = "ArmorDeepNorthHeavyChest,ArmorDeepNorthHeavylegs,ArmorDeepNorthMageChest,ArmorDeepNorthMagelegs,ArmorDeepNorthMediumChest,ArmorDeepNorthMediumlegs,AtgeirGold,AtgeirGold_BloodLightning,AtgeirGold_FrostFire,AxeGold,AxeGold_BloodLightning,AxeGold_FrostFire,BattleaxeGold,BattleaxeGold_BloodLightning,BattleaxeGold_FrostFire,BowGold,BowGold_BloodLightning,BowGold_FrostFire,CapeDeepNorth,CapeDeepNorthMage,CrossbowGold,CrossbowGold_BloodLightning,CrossbowGold_FrostFire,FistGold,FistGold_BloodLightning,FistGold_FrostFire,HelmetDNHeavy,HelmetDNMage,HelmetDNMediumHood,KnifeGold,KnifeGold_BloodLightning,KnifeGold_FrostFire,MaceGold,MaceGold_BloodLightning,MaceGold_FrostFire,ShieldGold,ShieldGoldBuckler,ShieldGoldTower,SledgeGold,SledgeGold_BloodLightning,SledgeGold_FrostFire,SpearGold,SpearGold_BloodLightning,SpearGold_FrostFire,StaffFrostOrbs,StaffOrbofAhri,StaffSpiritCaller,StaffThunderBlood,SwordGold,SwordGold_BloodLightning,SwordGold_FrostFire,THSwordGold,THSwordGold_BloodLightning,THSwordGold_FrostFire",
                [Heightmap.Biome.Ocean] = "",
            };

        /// <summary>
        /// A trophy name can appear under several biomes: TrophyDeer is listed for Meadows and
        /// BlackForest, TrophySkeleton for BlackForest, Swamp and DeepNorth, and TrophyDvergr for
        /// Mistlands, AshLands and DeepNorth. A reverse lookup from a name to its biome can
        /// therefore find more than one match. Meadows, for example, splits into four names:
        /// TrophyBoar, TrophyDeer, TrophyEikthyr and TrophyNeck. Ocean holds a single name,
        /// TrophySerpent, while its equipment entry holds none.
        /// </summary>
        internal static readonly IReadOnlyDictionary<Heightmap.Biome, string> Trophies =
            new Dictionary<Heightmap.Biome, string>
            {
                [Heightmap.Biome.Meadows] = "TrophyBoar,TrophyDeer,TrophyEikthyr,TrophyNeck",
                [Heightmap.Biome.BlackForest] = "TrophyBjorn,TrophyDeer,TrophyForestTroll,TrophyFrostTroll,TrophyGhost,TrophyGreydwarf,TrophyGreydwarfBrute,TrophyGreydwarfShaman,TrophySkeleton,TrophySkeletonPoison,TrophyTheElder",
                [Heightmap.Biome.Swamp] = "TrophyAbomination,TrophyBlob,TrophyBonemass,TrophyDraugr,TrophyDraugrElite,TrophyLeech,TrophySkeleton,TrophySurtling,TrophyWraith,TrophyWrithan",
                [Heightmap.Biome.Mountain] = "TrophyCultist,TrophyCultist_Hildir,TrophyDragonQueen,TrophyFenring,TrophyHatchling,TrophySGolem,TrophyUlv,TrophyWolf",
                [Heightmap.Biome.Plains] = "TrophyBjornUndead,TrophyDeathsquito,TrophyGoblin,TrophyGoblinBrute,TrophyGoblinBruteBrosBrute,TrophyGoblinBruteBrosShaman,TrophyGoblinKing,TrophyGoblinShaman,TrophyGrowth,TrophyLox",
                [Heightmap.Biome.Mistlands] = "TrophyDvergr,TrophyGjall,TrophyHare,TrophySeeker,TrophySeekerBrute,TrophySeekerQueen,TrophyTick",
                [Heightmap.Biome.AshLands] = "TrophyAsksvin,TrophyBlob_Lava,TrophyBonemawSerpent,TrophyCharredArcher,TrophyCharredMage,TrophyCharredMelee,TrophyDvergr,TrophyFader,TrophyFallenValkyrie,TrophyMorgen,TrophyVolture",
                [Heightmap.Biome.DeepNorth] = "TrophyBarka,TrophyBlob_Frost,TrophyBlob_Morkhalla,TrophyDeerWhite,TrophyDvergr,TrophyElaking,TrophyGreydwarf,TrophyGreydwarfShaman,TrophyJotunWarrior,TrophyJotunWitch,TrophyMole,TrophyMoose,TrophySeal,TrophySkeleton",
                [Heightmap.Biome.Ocean] = "TrophySerpent",
            };
    }
}
