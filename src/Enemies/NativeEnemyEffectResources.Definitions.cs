/*
 * Registers the catalog: each Add ties one effect kind to a reader that takes a prefab field off
 * one enemy component type and passes it through Prefab. Readers that go through Part look inside
 * a referenced prefab for a sub-component, so effects spawned by projectiles get kinds of their
 * own. Within one component type, the Add order is the order Identify tests, so if two fields hold
 * the same prefab the earlier kind is reported. Only the three calls that pass true register
 * attached effects, which ObserveAttached finds in the scene instead of Identify matching them at
 * spawn.
 */
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    internal static partial class NativeEnemyEffectResources
    {
        private static void Build()
        {
            // Drone's enrage effect has a kind of its own; Identify tries type entries before the
            // shared defaults, so a drone spawning that prefab reports DroneEnrageEffect rather
            // than the generic Enrage.
            Add<Drone>(NativeEnemyEffectKind.DroneEnrageEffect, value => Prefab(value.enrageEffect));
            Add<Drone>(NativeEnemyEffectKind.DroneGhost, value => Prefab(value.ghost));
            Add<Streetcleaner>(NativeEnemyEffectKind.StreetcleanerWarningFlash, value => Prefab(value.warningFlash));
            Add<StatueBoss>(NativeEnemyEffectKind.StatueBossEnrageEffect, value => Prefab(value.enrageEffect));
            Add<Mannequin>(NativeEnemyEffectKind.MannequinChargeProjectile, value => Prefab(value.chargeProjectile));
            // Four Turret kinds; if a turret's warning flash and unparryable flash fields held one
            // prefab, Identify would report TurretWarningFlash, the earlier entry.
            Add<Turret>(NativeEnemyEffectKind.TurretBeam, value => Prefab(value.beam));
            Add<Turret>(NativeEnemyEffectKind.TurretWarningFlash, value => Prefab(value.warningFlash));
            Add<Turret>(NativeEnemyEffectKind.TurretUnparryableFlash, value => Prefab(value.unparryableFlash));
            Add<Turret>(NativeEnemyEffectKind.TurretRubble, value => Prefab(value.rubble));
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordsMachineFlash, value => Prefab(value.flash));
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordsMachineGunFlash, value => Prefab(value.gunFlash));
            // Thrown swords take fixed slots 0 to 2 through Item; with a two-element array,
            // SwordsMachineThrownSword2 reads as null.
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordsMachineThrownSword0, value => Prefab(Item(value.thrownSword, 0)));
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordsMachineThrownSword1, value => Prefab(Item(value.thrownSword, 1)));
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordsMachineThrownSword2, value => Prefab(Item(value.thrownSword, 2)));
            Add<SwordsMachine>(NativeEnemyEffectKind.SwordsMachineEnrageEffect, value => Prefab(value.enrageEffect));
            // Gutterman and Guttertank are separate component types, so their entries sit in
            // separate byType lists and never compete in Identify.
            Add<Gutterman>(NativeEnemyEffectKind.GuttermanBeam, value => Prefab(value.beam));
            Add<Gutterman>(NativeEnemyEffectKind.GuttermanShieldBreakEffect, value => Prefab(value.shieldBreakEffect));
            Add<Gutterman>(NativeEnemyEffectKind.GuttermanEnrageEffect, value => Prefab(value.enrageEffect));
            Add<Guttertank>(NativeEnemyEffectKind.GuttertankRocket, value => Prefab(value.rocket));
            Add<Guttertank>(NativeEnemyEffectKind.GuttertankLandmine, value => Prefab(value.landmine));
            Add<Guttertank>(NativeEnemyEffectKind.GuttertankRocketParticle, value => Prefab(value.rocketParticle));
            // Each Mindflayer flash gets its own kind, so the parryable and unparryable warnings
            // stay distinct after identification.
            Add<Mindflayer>(NativeEnemyEffectKind.MindflayerBeam, value => Prefab(value.beam));
            Add<Mindflayer>(NativeEnemyEffectKind.MindflayerDecoy, value => Prefab(value.decoy));
            Add<Mindflayer>(NativeEnemyEffectKind.MindflayerWarningFlash, value => Prefab(value.warningFlash));
            Add<Mindflayer>(NativeEnemyEffectKind.MindflayerWarningFlashUnparriable, value => Prefab(value.warningFlashUnparriable));
            Add<Mindflayer>(NativeEnemyEffectKind.MindflayerEnrageEffect, value => Prefab(value.enrageEffect));
            // Mass spear, spear flash and enrage, tested in this order for a Mass actor.
            Add<Mass>(NativeEnemyEffectKind.MassSpear, value => Prefab(value.spear));
            Add<Mass>(NativeEnemyEffectKind.MassSpearFlash, value => Prefab(value.spearFlash));
            Add<Mass>(NativeEnemyEffectKind.MassEnrageEffect, value => Prefab(value.enrageEffect));
            // Sisyphus is registered here but SisyphusPrime is not, and Identify keeps
            // SisyphusPrime from the default fallback, so SisyphusPrime spawns identify as 0.
            Add<Sisyphus>(NativeEnemyEffectKind.SisyphusAttackFlash, value => Prefab(value.attackFlash));
            Add<Sisyphus>(NativeEnemyEffectKind.SisyphusRubble, value => Prefab(value.rubble));
            // Seven Power kinds; a Power actor is matched against each in turn until one returns
            // the same prefab.
            Add<Power>(NativeEnemyEffectKind.PowerJuggleEffect, value => Prefab(value.juggleEffect));
            Add<Power>(NativeEnemyEffectKind.PowerDashEffect, value => Prefab(value.dashEffect));
            Add<Power>(NativeEnemyEffectKind.PowerZweiProjectiles, value => Prefab(value.zweiProjectiles));
            Add<Power>(NativeEnemyEffectKind.PowerWeaponSpawnEffect, value => Prefab(value.weaponSpawnEffect));
            Add<Power>(NativeEnemyEffectKind.PowerWeaponBreakEffect, value => Prefab(value.weaponBreakEffect));
            Add<Power>(NativeEnemyEffectKind.PowerStabEffect, value => Prefab(value.stabEffect));
            Add<Power>(NativeEnemyEffectKind.PowerDecoy, value => Prefab(value.decoy));
            // Ferryman registers its own parryable and unparryable flashes, which Identify matches
            // before it tries the shared ParryFlash and UnparryFlash defaults.
            Add<Ferryman>(NativeEnemyEffectKind.FerrymanParryableFlash, value => Prefab(value.parryableFlash));
            Add<Ferryman>(NativeEnemyEffectKind.FerrymanUnparryableFlash, value => Prefab(value.unparryableFlash));
            Add<Ferryman>(NativeEnemyEffectKind.FerrymanLightningBoltWindup, value => Prefab(value.lightningBoltWindup));
            // The normal and reflected effects are read from the LightningStrikeExplosive on the
            // bolt prefab; while an addressable bolt is still loading, Part gives null, so both
            // kinds read as null until the load finishes.
            Add<Ferryman>(NativeEnemyEffectKind.FerrymanLightningBoltNormal, value => Prefab(Part<LightningStrikeExplosive>(value.lightningBolt)?.normal));
            Add<Ferryman>(NativeEnemyEffectKind.FerrymanLightningBoltReflected, value => Prefab(Part<LightningStrikeExplosive>(value.lightningBolt)?.reflected));
            // Six V2 kinds, coin included; each reads a single field through Prefab.
            Add<V2>(NativeEnemyEffectKind.V2WingChangeEffect, value => Prefab(value.wingChangeEffect));
            Add<V2>(NativeEnemyEffectKind.V2DodgeEffect, value => Prefab(value.dodgeEffect));
            Add<V2>(NativeEnemyEffectKind.V2GunFlash, value => Prefab(value.gunFlash));
            Add<V2>(NativeEnemyEffectKind.V2AltFlash, value => Prefab(value.altFlash));
            Add<V2>(NativeEnemyEffectKind.V2EnrageEffect, value => Prefab(value.enrageEffect));
            Add<V2>(NativeEnemyEffectKind.V2Coin, value => Prefab(value.coin));
            // FleshPrison wind-up, healing effects and black hole.
            Add<FleshPrison>(NativeEnemyEffectKind.FleshPrisonAttackWindUp, value => Prefab(value.attackWindUp));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshPrisonHealingTargetEffect, value => Prefab(value.healingTargetEffect));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshPrisonHealingEffect, value => Prefab(value.healingEffect));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshPrisonBlackHole, value => Prefab(value.blackHole));
            // Four kinds reach into the BlackHoleProjectile on the black hole prefab; each read
            // calls Part again, which repeats the component search on that prefab.
            Add<FleshPrison>(NativeEnemyEffectKind.FleshPrisonBlackHoleLightningBolt, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.lightningBolt));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshPrisonBlackHoleLightningBolt2, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.lightningBolt2));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshPrisonBlackHoleSpawnEffect, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.spawnEffect));
            Add<FleshPrison>(NativeEnemyEffectKind.FleshPrisonBlackHoleExplosionEffect, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.explosionEffect));
            // These entries are keyed by GabrielBase itself, and Identify and Prewarm look up the
            // actor's exact runtime type, so they reach these only for an actor whose type is
            // GabrielBase; Resolve uses GetComponent and finds any component assignable to it.
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielBaseDecoy, value => Prefab(value.decoy));
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielBaseDashEffect, value => Prefab(value.dashEffect));
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielBaseJuggleEffect, value => Prefab(value.juggleEffect));
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielBaseSummonedSwords, value => Prefab(value.summonedSwords));
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielBaseSummonedSwordsWindup, value => Prefab(value.summonedSwordsWindup));
            Add<GabrielBase>(NativeEnemyEffectKind.GabrielBaseGenericOutro, value => Prefab(value.genericOutro));
            // GabrielSecond gets the ceiling hit here and the teleport trail at the end of Build,
            // both in one list.
            Add<GabrielSecond>(NativeEnemyEffectKind.GabrielSecondCeilingHitEffect, value => Prefab(value.ceilingHitEffect));
            // Geryon's single kind, read from playerPushBacker.
            Add<Geryon>(NativeEnemyEffectKind.GeryonPlayerPushBacker, value => Prefab(value.playerPushBacker));
            // The splash is keyed to LeviathanController, apart from the head entries, because
            // each component type has its own list.
            Add<LeviathanController>(NativeEnemyEffectKind.LeviathanControllerBigSplash, value => Prefab(value.bigSplash));
            Add<LeviathanHead>(NativeEnemyEffectKind.LeviathanHeadWarningFlash, value => Prefab(value.warningFlash));
            // Beam and beam charge are attached: Identify skips them, Resolve does not cache them,
            // and ObserveAttached registers the live objects for Leviathan enemies.
            Add<LeviathanHead>(NativeEnemyEffectKind.LeviathanHeadBeam, value => Prefab(value.beam), true);
            Add<LeviathanHead>(NativeEnemyEffectKind.LeviathanHeadBeamCharge, value => Prefab(value.beamCharge), true);
            // MinosArm slam wave and shake effect.
            Add<MinosArm>(NativeEnemyEffectKind.MinosArmSlamWave, value => Prefab(value.slamWave));
            Add<MinosArm>(NativeEnemyEffectKind.MinosArmShakeEffect, value => Prefab(value.shakeEffect));
            // MinosBoss repeats the black hole chain with its own kinds; the same child prefab can
            // carry different kinds because Identify only searches entries of the spawning actor's
            // type.
            Add<MinosBoss>(NativeEnemyEffectKind.MinosBossBlackHole, value => Prefab(value.blackHole));
            Add<MinosBoss>(NativeEnemyEffectKind.MinosBossBlackHoleLightningBolt, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.lightningBolt));
            Add<MinosBoss>(NativeEnemyEffectKind.MinosBossBlackHoleLightningBolt2, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.lightningBolt2));
            Add<MinosBoss>(NativeEnemyEffectKind.MinosBossBlackHoleSpawnEffect, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.spawnEffect));
            Add<MinosBoss>(NativeEnemyEffectKind.MinosBossBlackHoleExplosionEffect, value => Prefab(Part<BlackHoleProjectile>(value.blackHole)?.explosionEffect));
            // First MirrorReaper kind; the teleport effect is added to the same list further down.
            Add<MirrorReaper>(NativeEnemyEffectKind.MirrorReaperDecorativeProjectile, value => Prefab(value.decorativeProjectile));
            // ZombieProjectiles is the only zombie component type given entries here.
            Add<ZombieProjectiles>(NativeEnemyEffectKind.ZombieProjectilesDecProjectile, value => Prefab(value.decProjectile));
            Add<ZombieProjectiles>(NativeEnemyEffectKind.ZombieProjectilesProjectileBeam, value => Prefab(value.projectileBeam));
            // Seven Minotaur kinds, including short and long variants of the cloud and the goop.
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurHammerImpact, value => Prefab(value.hammerImpact));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurHandBlood, value => Prefab(value.handBlood));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurToxicCloud, value => Prefab(value.toxicCloud));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurToxicCloudLong, value => Prefab(value.toxicCloudLong));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurGoop, value => Prefab(value.goop));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurGoopLong, value => Prefab(value.goopLong));
            Add<Minotaur>(NativeEnemyEffectKind.MinotaurFallEffect, value => Prefab(value.fallEffect));
            // MinotaurChase is a separate type from Minotaur, so its hand blood and fall effect
            // get their own kinds.
            Add<MinotaurChase>(NativeEnemyEffectKind.MinotaurChaseHandBlood, value => Prefab(value.handBlood));
            Add<MinotaurChase>(NativeEnemyEffectKind.MinotaurChaseFallEffect, value => Prefab(value.fallEffect));
            // Mandalore and Stalker each have one kind.
            Add<Mandalore>(NativeEnemyEffectKind.MandaloreFullerAutoProjectile, value => Prefab(value.fullerAutoProjectile));
            Add<Stalker>(NativeEnemyEffectKind.StalkerExplosion, value => Prefab(value.explosion));
            // Prefab accepts a GameObject, a Component or an AssetReference and gives null for
            // anything else, whatever the type of hitSound.
            Add<Wicked>(NativeEnemyEffectKind.WickedHitSound, value => Prefab(value.hitSound));
            // Appended after MirrorReaperDecorativeProjectile in the MirrorReaper list, so
            // Identify tests it second for that type.
            Add<MirrorReaper>(NativeEnemyEffectKind.MirrorReaperTeleportEffect, value => Prefab(value.teleportEffect));
            // The Idol beam is attached, and ObserveAttached scans Idol enemies for it.
            Add<Idol>(NativeEnemyEffectKind.IdolBeam, value => Prefab(value.beam), true);
            // Reads teleportSword from the GabrielCombinedSwordsThrown on the thrown-swords
            // prefab; as the last Add, it is the last GabrielSecond entry Identify tries.
            Add<GabrielSecond>(NativeEnemyEffectKind.GabrielSecondSwordTeleportTrail, value => Prefab(Part<GabrielCombinedSwordsThrown>(value.combinedSwordsThrown)?.teleportSword));
        }
    }
}
