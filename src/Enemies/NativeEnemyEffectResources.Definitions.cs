using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    internal static partial class NativeEnemyEffectResources
    {
        /// <summary>
        /// Every kind may be registered only once. Within one component type, Identify returns the
        /// first entry whose prefab equals the spawned one, so if two fields share a prefab, the
        /// earlier line wins: for example TurretWarning over TurretUnparryable. Registering a kind
        /// whose code is 32–34 would be ignored by Resolve, because those codes go to the shared
        /// defaults.
        /// </summary>
        private static void Build()
        {
            Add<Drone>(NativeEnemyEffectKind.DroneEnrage, value => Prefab(value.enrageEffect));
            Add<Drone>(NativeEnemyEffectKind.DroneGhost, value => Prefab(value.ghost));
            Add<Streetcleaner>(NativeEnemyEffectKind.StreetcleanerWarning, value => Prefab(value.warningFlash));
            Add<StatueBoss>(NativeEnemyEffectKind.StatueEnrage, value => Prefab(value.enrageEffect));
            Add<Mannequin>(NativeEnemyEffectKind.MannequinProjectile, value => Prefab(value.chargeProjectile));
            Add<Turret>(NativeEnemyEffectKind.TurretBeam, value => Prefab(value.beam));
            Add<Turret>(NativeEnemyEffectKind.TurretWarning, value => Prefab(value.warningFlash));
            Add<Turret>(NativeEnemyEffectKind.TurretUnparryable, value => Prefab(value.unparryableFlash));
            Add<Turret>(NativeEnemyEffectKind.TurretRubble, value => Prefab(value.rubble));
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordsFlash, value => Prefab(value.flash));
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordsGunFlash, value => Prefab(value.gunFlash));
            // Thrown sword slots 0–2. A missing or shorter array gives null for that slot.
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordA, value => Prefab(Item(value.thrownSword, 0)));
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordB, value => Prefab(Item(value.thrownSword, 1)));
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordC, value => Prefab(Item(value.thrownSword, 2)));
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordsEnrage, value => Prefab(value.enrageEffect));
            Add<Gutterman>(NativeEnemyEffectKind.GuttermanBeam, value => Prefab(value.beam));
            Add<Gutterman>(NativeEnemyEffectKind.GuttermanShieldBreak, value => Prefab(value.shieldBreakEffect));
            Add<Gutterman>(NativeEnemyEffectKind.GuttermanEnrage, value => Prefab(value.enrageEffect));
            Add<Guttertank>(NativeEnemyEffectKind.GuttertankRocket, value => Prefab(value.rocket));
            Add<Guttertank>(NativeEnemyEffectKind.GuttertankLandmine, value => Prefab(value.landmine));
            Add<Guttertank>(NativeEnemyEffectKind.GuttertankRocketSmoke, value => Prefab(value.rocketParticle));
            Add<Mindflayer>(NativeEnemyEffectKind.MindflayerBeam, value => Prefab(value.beam));
            Add<Mindflayer>(NativeEnemyEffectKind.MindflayerDecoy, value => Prefab(value.decoy));
            Add<Mindflayer>(NativeEnemyEffectKind.MindflayerWarning, value => Prefab(value.warningFlash));
            Add<Mindflayer>(NativeEnemyEffectKind.MindflayerUnparryable, value => Prefab(value.warningFlashUnparriable));
            Add<Mindflayer>(NativeEnemyEffectKind.MindflayerEnrage, value => Prefab(value.enrageEffect));
            Add<Mass>(NativeEnemyEffectKind.MassSpear, value => Prefab(value.spear));
            Add<Mass>(NativeEnemyEffectKind.MassSpearFlash, value => Prefab(value.spearFlash));
            Add<Mass>(NativeEnemyEffectKind.MassEnrage, value => Prefab(value.enrageEffect));
            Add<Sisyphus>(NativeEnemyEffectKind.SisyphusAttackFlash, value => Prefab(value.attackFlash));
            Add<Sisyphus>(NativeEnemyEffectKind.SisyphusRubble, value => Prefab(value.rubble));
            Add<Power>(NativeEnemyEffectKind.PowerJuggle, value => Prefab(value.juggleEffect));
            Add<Power>(NativeEnemyEffectKind.PowerDash, value => Prefab(value.dashEffect));
            Add<Power>(NativeEnemyEffectKind.PowerZweiProjectiles, value => Prefab(value.zweiProjectiles));
            Add<Power>(NativeEnemyEffectKind.PowerWeaponSpawn, value => Prefab(value.weaponSpawnEffect));
            Add<Power>(NativeEnemyEffectKind.PowerWeaponBreak, value => Prefab(value.weaponBreakEffect));
            Add<Power>(NativeEnemyEffectKind.PowerStab, value => Prefab(value.stabEffect));
            Add<Power>(NativeEnemyEffectKind.PowerDecoy, value => Prefab(value.decoy));
            Add<Ferryman>(NativeEnemyEffectKind.FerrymanParryable, value => Prefab(value.parryableFlash));
            Add<Ferryman>(NativeEnemyEffectKind.FerrymanUnparryable, value => Prefab(value.unparryableFlash));
            Add<Ferryman>(NativeEnemyEffectKind.FerrymanLightningWindup, value => Prefab(value.lightningBoltWindup));
            // The bolt's variants live on the LightningStrikeExplosive inside the bolt prefab, on
            // its root or a child. If the bolt is still loading or lacks that component, both
            // kinds resolve to null.
            Add<Ferryman>(NativeEnemyEffectKind.FerrymanLightning, value => Prefab(Part<LightningStrikeExplosive>(value.lightningBolt)?.normal));
            Add<Ferryman>(NativeEnemyEffectKind.FerrymanLightningReflected, value => Prefab(Part<LightningStrikeExplosive>(value.lightningBolt)?.reflected));
            Add<V2>(NativeEnemyEffectKind.V2WingChange, value => Prefab(value.wingChangeEffect));
            Add<V2>(NativeEnemyEffectKind.V2Dodge, value => Prefab(value.dodgeEffect));
            Add<V2>(NativeEnemyEffectKind.V2GunFlash, value => Prefab(value.gunFlash));
            Add<V2>(NativeEnemyEffectKind.V2AltFlash, value => Prefab(value.altFlash));
            Add<V2>(NativeEnemyEffectKind.V2Enrage, value => Prefab(value.enrageEffect));
            Add<V2>(NativeEnemyEffectKind.V2Coin, value => Prefab(value.coin));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshWindup, value => Prefab(value.attackWindUp));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshTargetHealing, value => Prefab(value.healingTargetEffect));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshHealing, value => Prefab(value.healingEffect));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshBlackHole, value => Prefab(value.blackHole));
            // These four read from the BlackHoleProjectile inside the black hole prefab. If that
            // prefab is an AssetReference still loading, all four give null until it finishes.
            Add<FleshPrison>(NativeEnemyEffectKind.FleshLightning, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.lightningBolt));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshLightningSecondary, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.lightningBolt2));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshBlackHoleSpawn, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.spawnEffect));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshBlackHoleExplosion, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.explosionEffect));
            // Registered under GabrielBase. Resolve uses GetComponent, which also finds
            // subclasses, but Identify matches only actors whose runtime type is exactly
            // GabrielBase.
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielDecoy, value => Prefab(value.decoy));
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielDash, value => Prefab(value.dashEffect));
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielJuggle, value => Prefab(value.juggleEffect));
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielSummonedSwords, value => Prefab(value.summonedSwords));
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielSummonedSwordsWindup, value => Prefab(value.summonedSwordsWindup));
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielOutro, value => Prefab(value.genericOutro));
            Add<GabrielSecond>(NativeEnemyEffectKind.GabrielCeiling, value => Prefab(value.ceilingHitEffect));
            Add<Geryon>(NativeEnemyEffectKind.GeryonPush, value => Prefab(value.playerPushBacker));
            Add<LeviathanController>(NativeEnemyEffectKind.LeviathanSplash, value => Prefab(value.bigSplash));
            Add<LeviathanHead>(NativeEnemyEffectKind.LeviathanWarning, value => Prefab(value.warningFlash));
            // Attached entries are never returned by Identify and never cached. ObserveAttached
            // registers them for Leviathan owners.
            Add<LeviathanHead>(NativeEnemyEffectKind.LeviathanBeam, value => Prefab(value.beam), true);
            Add<LeviathanHead>(NativeEnemyEffectKind.LeviathanBeamCharge, value => Prefab(value.beamCharge), true);
            Add<MinosArm>(NativeEnemyEffectKind.MinosSlamWave, value => Prefab(value.slamWave));
            Add<MinosArm>(NativeEnemyEffectKind.MinosSlamShake, value => Prefab(value.shakeEffect));
            Add<MinosBoss>(NativeEnemyEffectKind.MinosBlackHole, value => Prefab(value.blackHole));
            Add<MinosBoss>(NativeEnemyEffectKind.MinosLightning, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.lightningBolt));
            Add<MinosBoss>(NativeEnemyEffectKind.MinosLightningSecondary, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.lightningBolt2));
            Add<MinosBoss>(NativeEnemyEffectKind.MinosBlackHoleSpawn, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.spawnEffect));
            Add<MinosBoss>(NativeEnemyEffectKind.MinosBlackHoleExplosion, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.explosionEffect));
            Add<MirrorReaper>(NativeEnemyEffectKind.MirrorDecorativeProjectile, value => Prefab(value.decorativeProjectile));
            Add<ZombieProjectiles>(NativeEnemyEffectKind.ZombieDecorativeProjectile, value => Prefab(value.decProjectile));
            Add<ZombieProjectiles>(NativeEnemyEffectKind.ZombieBeam, value => Prefab(value.projectileBeam));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurHammer, value => Prefab(value.hammerImpact));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurHandBlood, value => Prefab(value.handBlood));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurToxicCloud, value => Prefab(value.toxicCloud));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurToxicCloudLong, value => Prefab(value.toxicCloudLong));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurGoop, value => Prefab(value.goop));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurGoopLong, value => Prefab(value.goopLong));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurFall, value => Prefab(value.fallEffect));
            Add<MinotaurChase>(NativeEnemyEffectKind.ChaseHandBlood, value => Prefab(value.handBlood));
            Add<MinotaurChase>(NativeEnemyEffectKind.ChaseFall, value => Prefab(value.fallEffect));
            Add<Mandalore>(NativeEnemyEffectKind.MandaloreProjectile, value => Prefab(value.fullerAutoProjectile));
            Add<Stalker>(NativeEnemyEffectKind.StalkerExplosion, value => Prefab(value.explosion));
            Add<Wicked>(NativeEnemyEffectKind.WickedHit, value => Prefab(value.hitSound));
            // Appended after MirrorDecorativeProjectile in the MirrorReaper list, so Identify
            // tries it second.
            Add<MirrorReaper>(NativeEnemyEffectKind.MirrorTeleport, value => Prefab(value.teleportEffect));
            // Attached: sent only through ObserveAttached for Idol owners.
            Add<Idol>(NativeEnemyEffectKind.IdolBeam, value => Prefab(value.beam), true);
            // Reads the teleport sword from the GabrielCombinedSwordsThrown inside the
            // thrown-swords prefab. It is null while that prefab is unavailable.
            Add<GabrielSecond>(NativeEnemyEffectKind.GabrielTeleportSword, value => Prefab(Part<GabrielCombinedSwordsThrown>(value.combinedSwordsThrown)?.teleportSword));
        }
    }
}
