/*
 * Declares two byte-backed networking enums, item actions and native enemy effect kinds. Each
 * member is pinned to an explicit value, so reordering the declarations changes no code.
 * ItemAction runs from 1 to 4, so its default value 0 names no action. NativeEnemyEffectKind
 * occupies the consecutive codes 32 to 128 and leaves 0 to 31 and 129 to 255 of the byte range
 * unnamed. Its members are mostly grouped by enemy-name prefix.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    public enum ItemAction : byte { PickUp = 1, PutDown = 2, Pose = 3, Throw = 4 }
    /// <summary>
    /// Casting any byte to this type succeeds even when no member has that value, so a decoded code
    /// needs its own check.
    /// </summary>
    internal enum NativeEnemyEffectKind : byte
    {
        ParryFlash = 32,
        UnparryFlash = 33,
        Enrage = 34,
        DroneEnrageEffect = 35,
        DroneGhost = 36,
        StreetcleanerWarningFlash = 37,
        StatueBossEnrageEffect = 38,
        MannequinChargeProjectile = 39,
        TurretBeam = 40,
        TurretWarningFlash = 41,
        TurretUnparryableFlash = 42,
        TurretRubble = 43,
        SwordsMachineFlash = 44,
        SwordsMachineGunFlash = 45,
        SwordsMachineThrownSword0 = 46,
        SwordsMachineThrownSword1 = 47,
        SwordsMachineThrownSword2 = 48,
        SwordsMachineEnrageEffect = 49,
        /// <summary>
        /// Each enemy's effects usually sit in one consecutive block, for example the Gutterman
        /// codes 50 to 52.
        /// </summary>
        GuttermanBeam = 50,
        GuttermanShieldBreakEffect = 51,
        GuttermanEnrageEffect = 52,
        GuttertankRocket = 53,
        GuttertankLandmine = 54,
        GuttertankRocketParticle = 55,
        MindflayerBeam = 56,
        MindflayerDecoy = 57,
        MindflayerWarningFlash = 58,
        MindflayerWarningFlashUnparriable = 59,
        MindflayerEnrageEffect = 60,
        MassSpear = 61,
        MassSpearFlash = 62,
        MassEnrageEffect = 63,
        SisyphusAttackFlash = 64,
        SisyphusRubble = 65,
        PowerJuggleEffect = 66,
        PowerDashEffect = 67,
        PowerZweiProjectiles = 68,
        PowerWeaponSpawnEffect = 69,
        PowerWeaponBreakEffect = 70,
        PowerStabEffect = 71,
        PowerDecoy = 72,
        FerrymanParryableFlash = 73,
        FerrymanUnparryableFlash = 74,
        FerrymanLightningBoltWindup = 75,
        FerrymanLightningBoltNormal = 76,
        FerrymanLightningBoltReflected = 77,
        V2WingChangeEffect = 78,
        V2DodgeEffect = 79,
        V2GunFlash = 80,
        V2AltFlash = 81,
        V2EnrageEffect = 82,
        V2Coin = 83,
        FleshPrisonAttackWindUp = 84,
        FleshPrisonHealingTargetEffect = 85,
        FleshPrisonHealingEffect = 86,
        FleshPrisonBlackHole = 87,
        FleshPrisonBlackHoleLightningBolt = 88,
        FleshPrisonBlackHoleLightningBolt2 = 89,
        FleshPrisonBlackHoleSpawnEffect = 90,
        FleshPrisonBlackHoleExplosionEffect = 91,
        GabrielBaseDecoy = 92,
        GabrielBaseDashEffect = 93,
        GabrielBaseJuggleEffect = 94,
        GabrielBaseSummonedSwords = 95,
        GabrielBaseSummonedSwordsWindup = 96,
        GabrielBaseGenericOutro = 97,
        GabrielSecondCeilingHitEffect = 98,
        GeryonPlayerPushBacker = 99,
        LeviathanControllerBigSplash = 100,
        LeviathanHeadWarningFlash = 101,
        LeviathanHeadBeam = 102,
        LeviathanHeadBeamCharge = 103,
        MinosArmSlamWave = 104,
        MinosArmShakeEffect = 105,
        MinosBossBlackHole = 106,
        MinosBossBlackHoleLightningBolt = 107,
        MinosBossBlackHoleLightningBolt2 = 108,
        MinosBossBlackHoleSpawnEffect = 109,
        MinosBossBlackHoleExplosionEffect = 110,
        MirrorReaperDecorativeProjectile = 111,
        ZombieProjectilesDecProjectile = 112,
        ZombieProjectilesProjectileBeam = 113,
        MinotaurHammerImpact = 114,
        MinotaurHandBlood = 115,
        MinotaurToxicCloud = 116,
        MinotaurToxicCloudLong = 117,
        MinotaurGoop = 118,
        MinotaurGoopLong = 119,
        MinotaurFallEffect = 120,
        MinotaurChaseHandBlood = 121,
        MinotaurChaseFallEffect = 122,
        MandaloreFullerAutoProjectile = 123,
        /// <summary>
        /// The codes from 124 onward are not next to their enemy's earlier block; for example,
        /// MirrorReaperTeleportEffect is 126 while MirrorReaperDecorativeProjectile is 111. A code
        /// range therefore does not cover all of an enemy's effects.
        /// </summary>
        StalkerExplosion = 124,
        WickedHitSound = 125,
        MirrorReaperTeleportEffect = 126,
        IdolBeam = 127,
        GabrielSecondSwordTeleportTrail = 128,
    }
}
