/*
 * Keeps a fixed table of replication adapters. Each entry gives a category, the native types it
 * covers, the adapter names, a strategy note and a ReplicationState. Summary counts the entries by
 * state, and Describe combines that summary with one line per EnemyReplicationCatalog profile and
 * one line per adapter.
 */
#pragma warning disable IDE0051, IDE0300, IDE0060
using System;
using System.Text;

using ULTRAKILL.Bloodlink.Enemies;

namespace ULTRAKILL.Bloodlink.Core
{
    /// <summary>
    /// A plain mutable holder; nothing validates or normalizes the strings.
    /// </summary>
    internal sealed class ReplicationAdapter
    {
        internal string Category, NativeType, Adapter, Strategy;
        internal ReplicationState State;

        internal ReplicationAdapter(string category, string nativeType, string adapter, string strategy, ReplicationState state)
        {
            Category = category;
            NativeType = nativeType;
            Adapter = adapter;
            Strategy = strategy;
            State = state;
        }
    }

    internal static class ReplicationManifest
    {
        /// <summary>
        /// The array reference is readonly, but its elements and their fields are not. With the 22
        /// entries listed, 20 are RuntimePending and 2 are AdapterGap.
        /// </summary>
        internal static readonly ReplicationAdapter[] Entries =
        {
            new("scene", "SceneHelper / Addressables", "SceneObjectIdentity + LevelTransitionCoordinator", "Stable hierarchy identity, host-selected transitions, ready barrier", ReplicationState.RuntimePending),
            new("traversal", "Portal / TeleportPlayer / TeleportFinalPit", "NativeTraversalAuthority + TraversalClaim", "Host-validated native result, camera/root result, authored portal chain", ReplicationState.RuntimePending),
            new("streaming", "Door activatedRooms/deactivatedRooms", "RoomStreaming + RoomStreamingPolicy", "Party interest plus physical occupancy; portal endpoint rooms stay resident", ReplicationState.RuntimePending),
            new("doors", "Door / BigDoor / DoorController", "DoorStateSync + DoorPresence", "Authoritative open/lock state; close deferred while a teammate is inside", ReplicationState.RuntimePending),
            new("activators", "ObjectActivator", "NativeMechanismCoordinator", "Host counts living party contacts; solo host keeps native authority", ReplicationState.RuntimePending),
            new("television", "OnCameraVisible / PortalAwareRenderer", "LocalViewCulling", "Camera visibility is local presentation; cosmetic audio/FadeOut targets excluded", ReplicationState.RuntimePending),
            new("enemies", "EnemyIdentifier / Enemy", "EnemySyncRegistry + EnemyReplicaAuthority", "Host AI/health, client visuals, impact replay", ReplicationState.RuntimePending),
            new("animation", "Animator (multiple rigs)", "EnemyAnimatorReplication", "Stable rig identity, parameters, layer states and blends", ReplicationState.RuntimePending),
            new("projectiles", "Projectile / Nail / Coin / Rocket", "EnemyProjectileSync + codecs", "Authoritative lifecycle, bounded unreliable snapshots", ReplicationState.RuntimePending),
            new("bosses", "Geryon / V2 / Prime / Deathcatcher", "EnemyBossPose + PrimeAttackEffectSync + FraudAttackSync", "Typed attacks and poses; private phase callbacks remain gaps", ReplicationState.AdapterGap),
            new("providence", "Drone + Pincer + ContinuousBeam", "FraudAttackSync", "Authored Pincer hierarchy, world-space portal segments, display-state interpolation", ReplicationState.RuntimePending),
            new("native-effects", "41 native controllers + nested attack factories", "NativeEnemyEffectResources + NativeEnemyEffectFactoryPatch", "Typed prefab roles, native overloads and actor identity; existing projectile/explosion routes retained", ReplicationState.RuntimePending),
            new("native-contact", "RevolverBeam / ThrownSword / MassSpear / BlackHole / Landmine / Grenade / Wicked", "NativeHostAttackContact", "Host remote-player contacts through the shared hit ledger; spear attachment/parry interactions remain gaps", ReplicationState.AdapterGap),
            new("procedural-poses", "Leviathan / Minos / Turret / Gutterman / Guttertank / Mindflayer", "NativeEnemyPoseTargets", "Cached typed local transforms, bounded bone roles and scripted-death poses", ReplicationState.RuntimePending),
            new("explosions", "Explosion / PhysicalShockwave", "EnemyExplosionSync + PhysicalShockwaveSync", "Authoritative damage, bounded visual lifetime", ReplicationState.RuntimePending),
            new("items", "ItemIdentifier / ItemPlaceZone", "ItemSync + ItemReplicaState", "Ownership and transitions; personal saves stay local", ReplicationState.RuntimePending),
            new("mechanisms", "MovingPlatform / Elevator / SecretCode / TerribleTasteBook", "NativeMechanismCoordinator", "Typed requests and projections; no free method names", ReplicationState.RuntimePending),
            new("trams", "Tram / ConnectedTram / TramControl", "TramSync", "Host route and speed authority along the authored spline", ReplicationState.RuntimePending),
            new("world", "Breakable / Glass / props", "WorldObjectSync + SceneObjectStateSync", "Host commitments and bounded pose/force projections", ReplicationState.RuntimePending),
            new("puzzles", "PuzzleController / PuzzlePanel / BloodFiller / CoinActivated", "SharedPuzzleSync / BloodFillerSync / CoinMechanismSync", "Typed panel state and host-validated interactions", ReplicationState.RuntimePending),
            new("audio", "World audio one-shots", "WorldAudioSync", "Event relay without duplicate native damage", ReplicationState.RuntimePending),
            new("voice", "Steam voice", "BloodlinkVoice", "Independent PCM stream, local playback", ReplicationState.RuntimePending)
        };

        /// <summary>
        /// For the current table this yields "BURR adapters=22, runtime-pending=20, gaps=2,
        /// static-only=0".
        /// </summary>
        internal static string Summary()
        {
            int stat = 0, runtime = 0, gaps = 0;
            foreach (ReplicationAdapter entry in Entries)
            {
                // Any state other than ImplementedStatic or RuntimePending is counted as a gap,
                // including any state added later.
                if (entry.State == ReplicationState.ImplementedStatic) stat++;
                else if (entry.State == ReplicationState.RuntimePending) runtime++;
                else gaps++;
            }
            // 96 is only the starting capacity; the builder grows if the text is longer.
            StringBuilder text = new StringBuilder(96);
            text.Append("BURR adapters=").Append(Entries.Length)
                .Append(", runtime-pending=").Append(runtime)
                .Append(", gaps=").Append(gaps)
                .Append(", static-only=").Append(stat);
            return text.ToString();
        }

        /// <summary>
        /// Output order is fixed: the summary line, then one line per enemy profile, then one line
        /// per adapter. The capacity of 2048 is only a starting size.
        /// </summary>
        internal static string Describe()
        {
            StringBuilder text = new StringBuilder(2048);
            text.AppendLine(Summary());
            foreach (EnemyReplicationProfile profile in EnemyReplicationCatalog.Entries)
            {
                text.Append(profile.Type).Append(" | ")
                    .Append(profile.Animations).Append(" | ")
                    .Append(profile.Attacks).Append(" | ")
                    .AppendLine(profile.Effects);
            }

            foreach (ReplicationAdapter entry in Entries)
            {
                // Each adapter produces a line such as "scene | SceneHelper / Addressables -> ...
                // | ... | RuntimePending". The state is written by its enum name.
                text.Append(entry.Category).Append(" | ")
                    .Append(entry.NativeType).Append(" -> ")
                    .Append(entry.Adapter).Append(" | ")
                    .Append(entry.Strategy).Append(" | ")
                    .Append(entry.State)
                    .AppendLine();
            }
            return text.ToString();
        }
    }
}
