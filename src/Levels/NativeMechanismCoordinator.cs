/*
 * Host-authoritative replication of scene mechanisms across a networked session: activators,
 * moving platforms, elevators, secret codes, bookshelves, campaign switches and campaign gates. On
 * the host, Update discovers components in staged chunks and replaces native trigger counting with
 * occupancy computed from every fresh player snapshot. Every 0.1 s it captures each cached entry
 * and broadcasts any changed state with a fresh revision. On clients, the Before methods turn
 * local interactions into requests to the host, and received states are applied right away or
 * queued per key until they can be. FixedUpdate then smooths platform, elevator and bookshelf
 * motion toward the latest remote state. Reset bumps sceneGeneration so loops interrupted by
 * native callbacks stop, and Restore hands each cached mechanism back to native control.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ULTRAKILL.Cheats;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal sealed class NativeMechanismCoordinator
    {
        /// <summary>
        /// Per-component cache built by Get on first sight and reused afterwards. It holds the
        /// network identity, the colliders and renderers it needs, the host's last published state
        /// and the client's latest received state.
        /// </summary>
        private sealed class Entry
        {
            internal Component Component;
            internal MechanismKind Kind;
            /// <summary>
            /// Key has the form scene|kind byte|index|path, built by Key(). It indexes byKey and
            /// every pending map.
            /// </summary>
            internal string Scene, Path, Key;
            internal byte Index;
            internal Collider Trigger;
            internal Collider[] Triggers;
            internal Rigidbody Body;
            internal Renderer Renderer;
            internal MeshCollider MeshCollider;
            /// <summary>
            /// Last is the host's last broadcast state, which Same compares against. Remote is the
            /// client's latest applied state and drives smoothing. PollSnapshot is a reusable
            /// object that Capture overwrites on every poll.
            /// </summary>
            internal MechanismState Last, Remote, PollSnapshot;
            /// <summary>
            /// Estimated from two consecutive remote positions, and zeroed when the implied speed
            /// is implausible for the mechanism.
            /// </summary>
            internal Vector3 Velocity;
            internal float ReceivedAt;
            /// <summary>
            /// Zero means no state has been applied yet, so the next Apply snaps the transform
            /// instead of leaving it to smoothing.
            /// </summary>
            internal uint AppliedRevision;
            /// <summary>
            /// LocalInside remembers whether the local player was counted as an occupant, so
            /// Restore can fall back to it when no local player is found in the scene.
            /// </summary>
            internal bool LocalInside, BodyCaptured, OriginalKinematic, BookApplied, V2ChaseExit, SecretSolved, CampaignGateOpened;
            internal Vector3 ChaseExitPosition;
            internal UltrakillEvent ActivationEvents;
            /// <summary>
            /// TombstoneUntil is the unscaled time until which Prune keeps a destroyed activator
            /// entry. NextError throttles LogInvalid to one warning per 5 seconds per entry.
            /// </summary>
            internal float TombstoneUntil, NextError;
            /// <summary>
            /// Pointer transforms whose press event targets this mechanism, rebuilt by
            /// RebindInputs. ReceiveRequest uses them to check that a requester stands near the
            /// control.
            /// </summary>
            internal readonly List<BoundInput> Inputs = new List<BoundInput>();
            /// <summary>
            /// The rotation a bookshelf spin should end at. Get sets it to the parent's rotation,
            /// and BeforeBook replaces it on the host when a spin starts.
            /// </summary>
            internal Quaternion BookDestination = Quaternion.identity;
        }
        private struct BoundInput { internal Transform Transform; internal MechanismAction Action; }
        /// <summary>
        /// Main cache keyed by component, used when a live component is at hand.
        /// </summary>
        private readonly Dictionary<Component, Entry> entries = new Dictionary<Component, Entry>();
        /// <summary>
        /// Same entries keyed by string. It lets Apply find an activator whose component no longer
        /// resolves, and lets TryApply tag a failing entry.
        /// </summary>
        private readonly Dictionary<string, Entry> byKey = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Client-side FIFO of non-snapshot events waiting for Apply to succeed, bounded at 512 by
        /// Receive.
        /// </summary>
        private readonly Queue<MechanismState> pendingEvents = new Queue<MechanismState>();
        /// <summary>
        /// Client-side latest snapshot per key, kept only when its revision is newer than the
        /// stored one and bounded at 4096 keys.
        /// </summary>
        private readonly Dictionary<string, MechanismState> pendingStates = new Dictionary<string, MechanismState>(StringComparer.Ordinal);
        private readonly List<Entry> iteration = new List<Entry>();
        /// <summary>
        /// Per-key ordering for queued events. An event may apply only when it heads its key's
        /// queue, and the key is removed once that queue empties.
        /// </summary>
        private readonly Dictionary<string, Queue<MechanismState>> pendingEventQueues = new Dictionary<string, Queue<MechanismState>>(StringComparer.Ordinal);
        /// <summary>
        /// When each key first became pending. Any key pending for 12 s triggers RecoverPending.
        /// </summary>
        private readonly Dictionary<string, float> pendingSince = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch copy of the pendingStates keys, because the projection loop removes entries
        /// while walking them.
        /// </summary>
        private readonly List<string> projectionKeys = new List<string>();
        /// <summary>
        /// Ensures each shared bookshelf parent is moved only once per FixedUpdate, even when both
        /// books reference it.
        /// </summary>
        private readonly HashSet<Transform> movedBookshelves = new HashSet<Transform>();
        /// <summary>
        /// Vertical offsets added to a player position so contact is tested at the feet, one unit
        /// below and one unit above.
        /// </summary>
        private static readonly float[] ContactOffsets = { -1f, 0f, 1f };
        /// <summary>
        /// Indexed by discovery stage and must match the order in DiscoverComponents: stage 5
        /// (LimboSwitch) maps to CampaignSwitch and stage 6 (LimboSwitchLock) to CampaignGate.
        /// </summary>
        private static readonly MechanismKind[] DiscoveryKinds = {
            MechanismKind.Activator, MechanismKind.Platform, MechanismKind.Elevator,
            MechanismKind.SecretCode, MechanismKind.Bookshelf, MechanismKind.CampaignSwitch,
            MechanismKind.CampaignGate };
        /// <summary>
        /// Scratch list for Prune, so the dictionary is not modified while it is enumerated.
        /// </summary>
        private readonly List<Component> removed = new List<Component>();
        /// <summary>
        /// Per-sender sequence acceptance for incoming requests, cleared on Reset and per player by
        /// Forget.
        /// </summary>
        private readonly ReliableEventSequenceTracker requests = new ReliableEventSequenceTracker();
        private readonly DamageRequestRateLimiter requestRate = new DamageRequestRateLimiter(32f, 24f);
        /// <summary>
        /// Start offset of the round-robin walk over pendingStates, so keys beyond the per-frame
        /// budget still get their turn.
        /// </summary>
        private int projectionCursor;
        /// <summary>
        /// Counts resync requests for the current scene. Only the first three are sent, and Reset
        /// sets it back to zero.
        /// </summary>
        private int resyncAttempts;
        /// <summary>
        /// Incremented by Reset. Loops capture it beforehand and return when a native call made
        /// during the loop has reset the coordinator.
        /// </summary>
        private int sceneGeneration;
        private bool resyncNeeded;
        /// <summary>
        /// True while Reset restores entries. Get then returns null, Eligible returns false and
        /// IsApplying reports true, so restoring cannot re-register or publish anything.
        /// </summary>
        private bool resetting;
        /// <summary>
        /// All three are unscaled-time deadlines; zero makes the next check due immediately.
        /// </summary>
        private float nextResync, nextDiscovery, nextCapture;
        private int discoveryStage;
        private Component[] discoveryComponents;
        private int discoveryCursor;
        /// <summary>
        /// Both counters skip zero on wraparound. Zero is reserved as the "nothing applied" value
        /// of AppliedRevision.
        /// </summary>
        private uint revision, requestSequence;
        /// <summary>
        /// Nesting depth of Apply calls. Native callbacks fired during Apply see IsApplying and do
        /// not send requests back to the host.
        /// </summary>
        private int applyDepth;

        /// <summary>
        /// Host only. It publishes unless the last broadcast already had Flags equal to 1
        /// (pressed). When nothing was published yet, Last is null, the comparison is true and the
        /// switch is published.
        /// </summary>
        internal void PublishCampaignSwitch(LimboSwitch button)
        {
            var network = BloodlinkPlugin.Instance?.Network;
            if (network == null || !network.IsHost) return;
            Entry entry = Get(button, MechanismKind.CampaignSwitch);
            if (entry != null && entry.Last?.Flags != 1) Publish(entry, Capture(entry), network);
        }
        private static bool Living(PlayerSnapshot p)
        {
            // Health alone misses the old held-death phase; movement flags close that gap.
            return p != null && p.Health > 0 && (p.MovementFlags & PlayerMovementFlags.Dead) == 0;
        }
        private static bool Fresh(NetworkService n, PlayerSnapshot p)
        {
            // A same-scene partner can be TAB-unfocused; local authority is not proxy data.
            return SceneLoadPatch.CanDriveMechanisms(p.PlayerId) &&
                (p.PlayerId == n.LocalPlayerId || n.HasFreshPlayerSnapshot(p.PlayerId, 1f));
        }
        /// <summary>
        /// Uses a cheap bounds test first. The player is rejected when farther than radius + 1 from
        /// the trigger's bounds: with the default 0.6, that is a squared distance above 2.56. Then
        /// it tests three vertical samples against the collider's closest point.
        /// </summary>
        private static bool Touching(Collider trigger, Vector3 position, float radius = .6f)
        {
            if (trigger == null || !trigger.enabled || !trigger.gameObject.activeInHierarchy ||
                trigger.bounds.SqrDistance(position) > (radius + 1f) * (radius + 1f)) return false;
            // Native assist aims at chest height; feet alone made valid room presses miss.
            foreach (float offset in ContactOffsets)
            {
                // Example: a player at y = 10 is tested at y = 9, 10 and 11. Any sample within 0.6
                // units of the collider counts as contact.
                Vector3 sample = position + Vector3.up * offset;
                if ((trigger.ClosestPoint(sample) - sample).sqrMagnitude <= radius * radius)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// An activator may carry several colliders. Only enabled trigger colliders count, and any
        /// one of them touching is enough.
        /// </summary>
        private static bool Touching(Entry e, Vector3 position, float radius = .6f)
        {
            foreach (Collider collider in e.Triggers)
                if (collider != null && collider.isTrigger && Touching(collider, position, radius)) return true;
            return false;
        }
        /// <summary>
        /// Host replacement for the native trigger count. It sets playerIn to the number of living,
        /// fresh players touching the activator. On an empty-to-occupied edge it starts the delayed
        /// activation; on an occupied-to-empty edge it deactivates.
        /// </summary>
        private void UpdateOccupants(Entry e, NetworkService n)
        {
            var a = (ObjectActivator)e.Component;
            // A disabled activator gets no occupancy update at all, and the local flag is cleared
            // so Restore does not count the player as inside.
            if (!a.isActiveAndEnabled) { e.LocalInside = false; return; }
            int count = 0; bool local = false;
            foreach (PlayerSnapshot p in n.Players.Values)
                if (Living(p) && Fresh(n, p) && Touching(e, p.Position))
                { count++; if (p.PlayerId == n.LocalPlayerId) local = true; }
            // Native enter begins a delayed activation. Host is authoritative by contract.
            bool abortDelayedEnter = a.activating && !a.activated && !a.IsInvoking("Activate");
            if (abortDelayedEnter) a.activating = false;
            // The previous count must be read before it is overwritten, because the enter and exit
            // branches depend on the transition. For example, 0 to 2 triggers enter and 1 to 0
            // triggers exit.
            int playersIn = a.playerIn;
            a.playerIn = count;
            e.LocalInside = local;
            // These mirror the native enter checks: one-time activators fire only once, an
            // attached obac must report readyToActivate, and the alive requirement uses the whole
            // party instead of the local player.
            if ((playersIn == 0 || abortDelayedEnter) && count > 0 && (!a.oneTime || (!a.activating && !a.activated)) &&
                (a.obac == null || a.obac.readyToActivate) && (!a.onlyIfPlayerIsAlive || PartyAlive(n)))
            {
                a.activating = true;
                // A negative authored delay is clamped to zero, so activation is scheduled at the
                // earliest point.
                a.ActivateDelayed(Mathf.Max(0f, a.delay));
                return;
            }
            // Exit deactivates only activators configured for it that have started or finished
            // activating.
            if (playersIn > 0 && count == 0 && a.disableOnExit && (a.activating || a.activated) &&
                (!a.onlyIfPlayerIsAlive || PartyAlive(n)))
                a.Deactivate();
        }
        /// <summary>
        /// True when at least one player is living and fresh, so one downed player does not block
        /// mechanisms that require a living player.
        /// </summary>
        internal static bool PartyAlive(NetworkService n)
        {
            foreach (PlayerSnapshot p in n.Players.Values)
                if (Living(p) && Fresh(n, p)) return true;
            return false;
        }
        /// <summary>
        /// Runs before the native Activate or Deactivate. The return value tells the caller whether
        /// the native method runs. The capture output is later passed to AfterActivator and decides
        /// whether the result is published.
        /// </summary>
        internal bool BeforeActivator(ObjectActivator a, bool activate, bool ignoreDisabled, out bool capture)
        {
            capture = false;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin != null && SharedMechanismPolicy.KeepNativeAuthority(plugin.IsHost, plugin.IsConnected,
                plugin.Network.Players.Count))
                // A solo save has no authority question to resolve. It also owns session-local
                // V2 assemblies and no-save music state that the shared wire must never replay.
                return true;
            // Activators that are unregistered, streamed by rooms or culled locally behave
            // natively.
            Entry e = Get(a, MechanismKind.Activator);
            if (e == null) return true;
            NetworkService n = plugin.Network;
            // Clients never run the native method themselves; they send a request unless the call
            // comes from applying a remote state.
            if (!n.IsHost)
            {
                // V2 LIMBO's cancellable back wall completes its native close animation through
                // ObjectActivator.Deactivate, but the host owns passage geometry. Only that callsite
                // skips this late-action capability check; ordinary mechanisms remain unavailable.
                if (!e.V2ChaseExit && !IsApplying && !ItemSync.IsApplyingScenario &&
                    !SceneObjectStateSync.IsApplyingRemote)
                    Request(e, activate ? MechanismAction.Activate : MechanismAction.Deactivate, 0, n);
                return false;
            }
            // A deactivate is always captured. An activate is captured only when the native
            // preconditions for actually firing hold, with the alive check applied to the whole
            // party.
            capture = !activate || ((a.gameObject.activeSelf || ignoreDisabled) && (!a.activated || !a.oneTime) &&
                (!a.onlyIfPlayerIsAlive || PartyAlive(n)) &&
                (!a.notIfEnemiesDisabled || !DisableEnemySpawns.DisableArenaTriggers) &&
                (a.obac == null || a.obac.readyToActivate));
            if (capture) ItemSync.BeginScenario();   // native room events may mutate authoritative item/weapon state
            return true;
        }
        /// <summary>
        /// Host only, after the native call. It captures the result, tags it with the action and
        /// broadcasts it, so clients know whether to replay or revert the activator's events.
        /// </summary>
        internal void AfterActivator(ObjectActivator a, bool activate, bool capture)
        {
            if (!capture || BloodlinkPlugin.Instance == null || !BloodlinkPlugin.Instance.IsHost || !Eligible(a)) return;
            Entry e = Get(a, MechanismKind.Activator); if (e == null) return;
            // A one-time activator that was deactivated before ever firing, with no activation
            // scheduled, has its activating flag cleared so a later enter can start it again.
            if (!activate && a.oneTime && !a.activated && !a.IsInvoking("Activate")) a.activating = false;
            MechanismState s = Capture(e); s.Action = activate ? MechanismAction.Activate : MechanismAction.Deactivate;
            // Flag value 4 tells clients to replay the event list. Apply only invokes or reverts
            // events when this bit is set.
            if (a.canUseEvents) s.Flags |= 4;
            // Flags & 5 == 5 means the activator is activated and uses events.
            if (e.V2ChaseExit && activate && (s.Flags & 5) == 5) EncounterRecovery.MarkV2ChaseExit(e.ChaseExitPosition);
            Publish(e, s, BloodlinkPlugin.Instance.Network);
        }

        /// <summary>
        /// Records currentPoint before the native Input changes it, so AfterCode can tell which
        /// character was expected. While a remote state is being applied it returns false.
        /// </summary>
        internal bool BeforeCode(SecretCode code, MechanismAction action, int argument, out int before, out bool scope)
        {
            scope = false;
            before = code != null ? code.currentPoint : 0;
            if (IsApplying) return false;
            Entry e = Get(code, MechanismKind.SecretCode); if (e == null) return true;
            if (BloodlinkPlugin.Instance.IsHost)
            {
                scope = true;   // Native win can add/remove authoritative items after solved is set.
                ItemSync.BeginScenario();
                return true;
            }
            if (!ItemSync.IsApplyingScenario && !SceneObjectStateSync.IsApplyingRemote)
                Request(e, action, argument, BloodlinkPlugin.Instance.Network);
            return false;
        }
        /// <summary>
        /// Host only. It derives solved from the input itself, then broadcasts the state together
        /// with the action, argument and previous position.
        /// </summary>
        internal void AfterCode(SecretCode code, MechanismAction action, int argument, int before)
        {
            if (IsApplying || BloodlinkPlugin.Instance == null || !BloodlinkPlugin.Instance.IsHost || !Eligible(code)) return;
            Entry e = Get(code, MechanismKind.SecretCode); if (e == null) return;
            if (!string.IsNullOrEmpty(code.code))
            {
                // Example: with code "123", before = 2 and argument '3', the input matches the
                // last character and the code counts as solved. A wrong character with
                // revertEventOnFailure set clears solved.
                bool ok = action == MechanismAction.Input && before >= 0 && before < code.code.Length && code.code[before] == (char)argument;
                if (ok && before == code.code.Length - 1) e.SecretSolved = true;
                else if (!ok && code.revertEventOnFailure) e.SecretSolved = false;
            }
            MechanismState s = Capture(e);
            s.Action = action;
            s.Argument = argument;
            s.BeforePoint = before;
            Publish(e, s, BloodlinkPlugin.Instance.Network);
        }
        /// <summary>
        /// On the host it records the rotation a new spin ends at. On clients it only sends a Spin
        /// request.
        /// </summary>
        internal bool BeforeBook(TerribleTasteBook book)
        {
            Entry e = Get(book, MechanismKind.Bookshelf); if (e == null) return true;
            if (BloodlinkPlugin.Instance.IsHost)
            {
                // Only when neither this book nor its paired book is already spinning. The
                // destination is the parent flipped 180 degrees around its forward axis, and it is
                // copied to the pair so both report the same target.
                if (book.otherSideBook != null && book.crt == null && book.otherSideBook.crt == null)
                {
                    e.BookDestination = book.transform.parent.rotation * Quaternion.AngleAxis(180f, Vector3.forward);
                    Entry other = Get(book.otherSideBook, MechanismKind.Bookshelf);
                    if (other != null) other.BookDestination = e.BookDestination;
                }
                return true;
            }
            if (!IsApplying && !ItemSync.IsApplyingScenario && !SceneObjectStateSync.IsApplyingRemote)
                Request(e, MechanismAction.Spin, 0, BloodlinkPlugin.Instance.Network);
            return false;
        }

        // Camera snap remains local. Room/platform/secret/bookshelf results are native.
        private static MechanismAction BoundAction(Component target, string method)
        {
            if (target is SecretCode) return method == "Input" ? MechanismAction.Input :
                method == "Reset" ? MechanismAction.Reset : MechanismAction.Snapshot;
            if (target is Elevator) return method == "MoveToFloor" ? MechanismAction.ElevatorMove :
                method == "TeleportToFloor" ? MechanismAction.ElevatorTeleport : MechanismAction.Snapshot;
            if (!(target is MovingPlatform)) return MechanismAction.Snapshot;
            switch (method)
            {
                case "StartMoving": return MechanismAction.PlatformStart;
                case "StopMoving": return MechanismAction.PlatformStop;
                case "SkipWait": return MechanismAction.PlatformSkip;
                case "TeleportToPoint": return MechanismAction.PlatformTeleport;
                case "MoveFastTo": return MechanismAction.PlatformMove;
                default: return MechanismAction.Snapshot;
            }
        }
        /// <summary>
        /// Clients always get false back: the return after the request runs whether or not the
        /// request was sent.
        /// </summary>
        internal bool BeforePlatformCommand(MovingPlatform platform, MechanismAction action, int argument)
        {
            Entry e = Get(platform, MechanismKind.Platform); if (e == null || BloodlinkPlugin.Instance.IsHost) return true;
            if (!IsApplying && !ItemSync.IsApplyingScenario && !SceneObjectStateSync.IsApplyingRemote)
                Request(e, action, argument, BloodlinkPlugin.Instance.Network); return false;
        }
        internal bool BeforeElevatorCommand(Elevator elevator, MechanismAction action, int argument)
        {
            Entry e = Get(elevator, MechanismKind.Elevator);
            if (e == null || BloodlinkPlugin.Instance.IsHost) return true;
            if (!IsApplying && !ItemSync.IsApplyingScenario && !SceneObjectStateSync.IsApplyingRemote)
                Request(e, action, argument, BloodlinkPlugin.Instance.Network);
            return false;
        }
        /// <summary>
        /// Sequence numbers let the host's per-sender tracker accept each request once.
        /// </summary>
        private void Request(Entry e, MechanismAction action, int arg, NetworkService n)
        {
            if (++requestSequence == 0) requestSequence = 1;
            n.SendToHost(MessageType.MechanismRequest, MechanismCodec.Encode(new MechanismRequest
            {
                Kind = e.Kind, Scene = e.Scene, Path = e.Path, Index = e.Index, Action = action,
                Argument = arg, Sequence = requestSequence
            }));
        }
        /// <summary>
        /// Host-side handler for client requests. The sender must be allowed to drive mechanisms,
        /// have a snapshot under 0.75 s old, be alive, be in the current scene, pass the rate limit
        /// and carry an acceptable sequence number. Campaign switches and gates cannot be
        /// requested.
        /// </summary>
        internal void ReceiveRequest(uint sender, byte[] payload, NetworkService n)
        {
            if (!n.IsHost || !SessionReady(n) || !SceneLoadPatch.CanDriveMechanisms(sender) ||
                !n.HasFreshPlayerSnapshot(sender, .75f)) return;
            MechanismRequest r = MechanismCodec.DecodeRequest(payload);
            if (!n.Players.TryGetValue(sender, out PlayerSnapshot p) || !Living(p) ||
                !SceneObjectIdentity.IsCurrentScene(r.Scene) ||
                !requestRate.TryAccept(sender, n.NetworkTimeSeconds) || !requests.TryAccept(sender, r.Sequence))
                return;
            Component c;
            switch (r.Kind)
            {
                case MechanismKind.Activator: c = SceneObjectIdentity.Resolve<ObjectActivator>(r.Scene, r.Path, r.Index); break;
                case MechanismKind.SecretCode: c = SceneObjectIdentity.Resolve<SecretCode>(r.Scene, r.Path, r.Index); break;
                case MechanismKind.Bookshelf: c = SceneObjectIdentity.Resolve<TerribleTasteBook>(r.Scene, r.Path, r.Index); break;
                case MechanismKind.Elevator: c = SceneObjectIdentity.Resolve<Elevator>(r.Scene, r.Path, r.Index); break;
                case MechanismKind.Platform: c = SceneObjectIdentity.Resolve<MovingPlatform>(r.Scene, r.Path, r.Index); break;
                default: return;
            }
            // The target must be active and eligible on the host as well, and must already have an
            // entry or get one now.
            if (c == null || !c.gameObject.activeInHierarchy || !Eligible(c)) return;
            Entry e = Get(c, r.Kind); if (e == null) return;
            // 64 is 8 units squared. The requester must be within 8 units of a bound pointer for
            // the same action. The mechanism's own position is used only when no pointer is bound
            // to it.
            if (r.Kind == MechanismKind.Platform || r.Kind == MechanismKind.SecretCode || r.Kind == MechanismKind.Elevator)
            {
                // Wall/button controls use the same authored route on every pass; the player
                // must stand on that route (or its host-owned proxy) when the request is accepted.
                bool near = false;
                foreach (BoundInput input in e.Inputs)
                    if (input.Action == r.Action && input.Transform != null && input.Transform.gameObject.activeInHierarchy &&
                        (p.Position - input.Transform.position).sqrMagnitude <= 64f) { near = true; break; }
                if (!near && e.Inputs.Count == 0) near = (p.Position - c.transform.position).sqrMagnitude <= 64f;
                if (!near) return;
            }
            else if (r.Kind == MechanismKind.Bookshelf && (p.Position - c.transform.position).sqrMagnitude > 64f) return;
                // Native bookshelf remains same-altar-pass only; prevents cross-map balcony/elevator replay.
            switch (r.Kind)
            {
                case MechanismKind.Activator:
                    // Requests for the chase exit are ignored, because its geometry changes
                    // through the host's own events.
                    if (e.V2ChaseExit) break; var a = (ObjectActivator)c;
                    if (r.Action == MechanismAction.Activate)
                    {   // Passage owns its own live interaction volume at the authored hit point.
                        // A wider 1.5-unit contact radius is used for the requester, allowing for
                        // snapshot lag at the trigger.
                        if (Touching(e, p.Position, 1.5f)) a.Activate();
                    }
                    else
                    {   // Another walker may still occupy this shared V2 passage.
                        // For exit-driven activators, a deactivate is refused while any living,
                        // fresh player is still touching it.
                        if (a.disableOnExit)
                            foreach (PlayerSnapshot other in n.Players.Values)
                                if (Living(other) && Fresh(n, other) && Touching(e, other.Position)) return;
                        a.Deactivate();
                    }
                    break;
                case MechanismKind.SecretCode:
                    var code = (SecretCode)c;
                    // Skips codes with no text or an out-of-range position, so native Input is
                    // never run on invalid data.
                    if (string.IsNullOrEmpty(code.code) || code.currentPoint < 0 || code.currentPoint > code.code.Length) break;
                    if (r.Action == MechanismAction.Input) code.Input((char)r.Argument); else code.Reset(); break;
                case MechanismKind.Elevator:
                    var elevator = (Elevator)c;
                    // The requested floor must be below the stop count and that stop must exist.
                    if (elevator.stops == null || r.Argument >= elevator.stops.Length || elevator.stops[r.Argument] == null) break;
                    if (r.Action == MechanismAction.ElevatorMove) elevator.MoveToFloor(r.Argument);
                    else elevator.TeleportToFloor(r.Argument);
                    break;
                case MechanismKind.Platform:
                    // Platforms initialise their route lazily, so SetInfo runs first if needed.
                    // Teleport and fast move also require an index inside relativePoints.
                    var platform = (MovingPlatform)c; if (!platform.infoSet) platform.SetInfo();
                    if (r.Action == MechanismAction.PlatformStart) platform.StartMoving();
                    else if (r.Action == MechanismAction.PlatformStop) platform.StopMoving();
                    else if (r.Action == MechanismAction.PlatformSkip) platform.SkipWait();
                    else if (platform.relativePoints != null && r.Argument < platform.relativePoints.Length)
                    {
                        if (r.Action == MechanismAction.PlatformTeleport) platform.TeleportToPoint(r.Argument);
                        else platform.MoveFastTo(r.Argument);
                    }
                    break;
                case MechanismKind.Bookshelf:
                    var book = (TerribleTasteBook)c;
                    // A spin is refused while either side is still rotating, matching the check
                    // BeforeBook uses to set the destination.
                    if (book.otherSideBook != null && book.crt == null && book.otherSideBook.crt == null) book.ActivateBookShelf();
                    break;
            }
        }
        /// <summary>
        /// True inside Apply and during Reset. Before methods check it so that native calls made by
        /// the coordinator itself do not generate requests.
        /// </summary>
        internal bool IsApplying { get { return applyDepth > 0 || resetting; } }
        /// <summary>
        /// Restarts the staged scan: the next Update begins again at stage 0 with a fresh component
        /// list.
        /// </summary>
        internal void InvalidateDiscovery()
        {
            nextDiscovery = 0f; discoveryStage = 0; discoveryComponents = null; discoveryCursor = 0;
        }
        private static BloodlinkPlugin Plugin { get { return BloodlinkPlugin.Instance; } }
        /// <summary>
        /// Example: kind byte 2, index 0, scene S and path A/B give "S|2|0|A/B". Path comes last,
        /// so a "|" inside it cannot shift the other fields.
        /// </summary>
        private static string Key(MechanismKind kind, string scene, string path, byte index)
        { return scene + "|" + ((byte)kind) + "|" + index + "|" + path; }
        /// <summary>
        /// Mechanism traffic is processed only when connected, after the scene snapshot sync is
        /// ready, and with no scene transition, exit or simulation block in progress.
        /// </summary>
        private static bool SessionReady(NetworkService n)
        {
            return n != null && n.IsConnected && n.SceneSnapshotSyncReady &&
                !SceneLoadPatch.BlocksSharedWorldSimulation && !LevelExitCoordinator.IsExiting &&
                string.IsNullOrEmpty(SceneHelper.PendingScene);
        }
        /// <summary>
        /// Filters out components outside the active scene, without a primed identity, or belonging
        /// to a checkpoint backup. It also rejects those under a UI canvas or the player.
        /// Components under an enemy are rejected unless they are the V2 chase exit activator.
        /// </summary>
        internal static bool Eligible(Component c)
        {
            BloodlinkPlugin p = Plugin;
            if (p == null || p.NativeMechanisms.resetting || !p.IsConnected || !string.IsNullOrEmpty(SceneHelper.PendingScene) ||
                c == null || c.gameObject.scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene() ||
                !SceneObjectIdentity.HasPrimedIdentity(c.transform) ||
                SceneObjectIdentity.IsCheckpointBackup(c.transform) || c.GetComponentInParent<Canvas>() != null ||
                c.GetComponentInParent<NewMovement>() != null) return false;
            if (c.GetComponentInParent<EnemyIdentifier>(true) != null && !V2ChasePassage.IsExit(c as ObjectActivator))
                return false;
            return true;
        }
        /// <summary>
        /// Creates entries lazily and caches them. A failed build is not cached, so the component
        /// is re-evaluated on every call. The ownership test for activators runs before the cache
        /// lookup, so an existing entry stops being returned once rooms or culling claim it.
        /// </summary>
        private Entry Get(Component c, MechanismKind kind)
        {
            if (c == null || resetting) return null;
            if (kind == MechanismKind.Activator &&
                (RoomStreaming.Owns(c as ObjectActivator) || LocalViewCulling.OwnsActivator(c as ObjectActivator))) return null;
            Entry e;
            // A cached entry is returned without re-checking eligibility.
            if (entries.TryGetValue(c, out e)) return e;
            if (!Eligible(c)) return null;
            string scene, path; byte index;
            if (!SceneObjectIdentity.TryBuild(c, out scene, out path, out index) ||
                !MechanismCodec.CanAddress(scene, path)) return null;
            e = new Entry { Component = c, Kind = kind, Scene = scene, Path = path, Index = index,
                Key = Key(kind, scene, path, index), Body = c.GetComponent<Rigidbody>() };
            if (kind == MechanismKind.Activator)
            {
                ObjectActivator a = (ObjectActivator)c;
                e.ActivationEvents = a.events;
                e.Triggers = a.GetComponents<Collider>();
                e.V2ChaseExit = V2ChasePassage.IsExit(a);
                if (e.V2ChaseExit) e.ChaseExitPosition = a.transform.position;
                foreach (Collider collider in e.Triggers)
                    if (collider != null && collider.isTrigger) { e.Trigger = collider; break; }
                // Activators without a trigger collider, or enemy-only activators other than the
                // chase exit, are left native.
                if ((a.forEnemies && !e.V2ChaseExit) || e.Trigger == null) return null;
                // Activators configured to ignore the player's collider are left native, since
                // player occupancy would not drive them.
                if (a.ignoreColliders != null) foreach (Collider collider in a.ignoreColliders)
                        if (collider != null && collider.GetComponent<NewMovement>() != null) return null;
            }
            if (kind == MechanismKind.Bookshelf)
            {
                e.Renderer = c.GetComponent<Renderer>(); e.MeshCollider = c.GetComponent<MeshCollider>();
                // Bookshelves need a parent to rotate, a child to toggle, and a renderer and mesh
                // collider to show or hide. Capture and Apply rely on these being present.
                if (c.transform.parent == null || c.transform.childCount == 0 || e.Renderer == null || e.MeshCollider == null) return null;
                e.BookDestination = c.transform.parent.rotation;
            }
            entries.Add(c, e); byKey[e.Key] = e; return e;
        }
        /// <summary>
        /// False in the modes where SharedMechanismPolicy keeps native authority; otherwise true
        /// when the activator has an entry.
        /// </summary>
        internal bool OwnsActivator(ObjectActivator a)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            return (plugin == null || !SharedMechanismPolicy.KeepNativeAuthority(plugin.IsHost,
                        plugin.IsConnected, plugin.Network.Players.Count)) &&
                Get(a, MechanismKind.Activator) != null;
        }
        internal bool OwnsPlatform(MovingPlatform p) { return Get(p, MechanismKind.Platform) != null; }
        internal bool OwnsElevator(Elevator e) { return Get(e, MechanismKind.Elevator) != null; }
        /// <summary>
        /// Activators owned by RoomStreaming are reported as handled even though Get does not
        /// register them.
        /// </summary>
        internal bool HandlesTarget(Component target)
        {
            if (target == null || !Plugin.IsConnected) return false;
            if (target is SecretCode)      return Get((SecretCode)target, MechanismKind.SecretCode) != null;
            if (target is TerribleTasteBook) return Get((TerribleTasteBook)target, MechanismKind.Bookshelf) != null;
            if (target is Elevator)        return OwnsElevator((Elevator)target);
            if (target is MovingPlatform)  return OwnsPlatform((MovingPlatform)target);
            if (target is ObjectActivator) { var obj = (ObjectActivator)target; return RoomStreaming.Owns(obj) || OwnsActivator(obj); }
            return false;
        }
        /// <summary>
        /// Each stage scans one component type, including inactive ones. The stage index must match
        /// DiscoveryKinds.
        /// </summary>
        private static Component[] DiscoverComponents(int stage)
        {
            switch (stage)
            {
                case 0: return SceneQuery.FindInActiveScene<ObjectActivator>(true);
                case 1: return SceneQuery.FindInActiveScene<MovingPlatform>(true);
                case 2: return SceneQuery.FindInActiveScene<Elevator>(true);
                case 3: return SceneQuery.FindInActiveScene<SecretCode>(true);
                case 4: return SceneQuery.FindInActiveScene<TerribleTasteBook>(true);
                case 5: return SceneQuery.FindInActiveScene<LimboSwitch>(true);
                case 6: return SceneQuery.FindInActiveScene<LimboSwitchLock>(true);
                default: return Array.Empty<Component>();
            }
        }
        /// <summary>
        /// Registers at most 96 components per call, further limited by the frame work budget. The
        /// cursor advances only past processed components, so the next call resumes there. Once the
        /// list is exhausted, including when it is empty, the next stage starts.
        /// </summary>
        private void ProcessDiscoveryChunk()
        {
            if (discoveryComponents == null) discoveryComponents = DiscoverComponents(discoveryStage);
            int available = discoveryComponents.Length - discoveryCursor;
            int count = Math.Min(96, available);
            FrameWorkBudget budget = FrameWorkBudget.Start(1d, 4);
            for (int i = 0; i < count; i++)
            {
                if (!budget.Allows(i)) break;
                Component c = discoveryComponents[discoveryCursor++];
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                Get(c, DiscoveryKinds[discoveryStage]);
            }
            if (discoveryCursor >= discoveryComponents.Length) { discoveryStage++; discoveryComponents = null; discoveryCursor = 0; }
        }
        /// <summary>
        /// Rebuilt from scratch on each discovery pass. Every pointer press listener that targets a
        /// secret code, elevator or moving platform is recorded as a bound input, so ReceiveRequest
        /// can check the requester's distance from the control.
        /// </summary>
        private void RebindInputs()
        {
            foreach (Entry e in entries.Values) e.Inputs.Clear();
            foreach (ControllerPointer pointer in SceneQuery.FindInActiveScene<ControllerPointer>(true))
                {
                    if (pointer == null || pointer.gameObject.scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene() ||
                        !SceneObjectIdentity.HasPrimedIdentity(pointer.transform)) continue;
                    UnityEngine.Events.UnityEvent evt = pointer.OnPressed;
                    if (evt == null) continue;
                    for (int i = 0; i < evt.GetPersistentEventCount(); i++)
                    {
                        Component target = evt.GetPersistentTarget(i) as Component;
                        if (target == null) continue;
                        var action = BoundAction(target, evt.GetPersistentMethodName(i));
                        if (action == MechanismAction.Snapshot) continue;
                        // BoundAction returns a non-Snapshot action only for SecretCode, Elevator
                        // and MovingPlatform targets, so the fallback here always means a
                        // platform.
                        Entry e = Get(target, target is SecretCode ? MechanismKind.SecretCode :
                            target is Elevator ? MechanismKind.Elevator : MechanismKind.Platform);
                        if (e != null) e.Inputs.Add(new BoundInput { Transform = pointer.transform, Action = action });
                    }
                }
        }
        /// <summary>
        /// Synchronous full discovery, used by SendCurrent so a joining player gets every mechanism
        /// at once instead of waiting for the staged passes.
        /// </summary>
        private void DiscoverAll()
        {
            // Disk scenes primarily use ObjectActivator; batch by component type, not GameObject.
            for (int stage = 0; stage < DiscoveryKinds.Length; stage++)
                foreach (Component c in DiscoverComponents(stage))
                {
                    if (c == null || !c.gameObject.activeInHierarchy) continue;
                    Get(c, DiscoveryKinds[stage]);
                }
            RebindInputs();
        }
        /// <summary>
        /// Called every frame. A disconnect resets everything, and a solo host stays idle with
        /// discovery rewound. Otherwise staged discovery runs; the host then polls and publishes,
        /// while a client drains its pending queues.
        /// </summary>
        internal void Update(NetworkService network)
        {
            if (network == null || !network.IsConnected)
            { if (entries.Count != 0 || pendingStates.Count != 0 || pendingEvents.Count != 0) Reset(); return; }
            // With no other players there is nothing to replicate; discovery is kept at stage 0 so
            // it starts fresh once someone joins.
            if (network.IsHost && network.Players.Count <= 1) { nextDiscovery = 0f; discoveryStage = 0; discoveryComponents = null; discoveryCursor = 0; return; }
            float now = Time.unscaledTime;
            if (string.IsNullOrEmpty(SceneHelper.PendingScene) && now >= nextDiscovery)
            {
                // One discovery chunk every 0.01 s. A finished scan prunes stale entries, rebinds
                // pointer inputs and waits 2 s before scanning again.
                if (discoveryStage < DiscoveryKinds.Length) { ProcessDiscoveryChunk(); nextDiscovery = now + .01f; }
                if (discoveryStage >= DiscoveryKinds.Length)
                {
                    Prune();
                    RebindInputs();
                    discoveryStage = 0; discoveryComponents = null; discoveryCursor = 0;
                    nextDiscovery = now + 2f;
                }
            }
            if (!SessionReady(network)) return;
            if (network.IsHost)
            {
                // Host captures run at most every 0.1 s.
                if (now < nextCapture) return;
                nextCapture = now + .1f;   // native update-loop mechanisms, not Unity timers
                iteration.Clear();
                // FindInActiveScene caps probe spending, so polling only scene-cached entries
                // keeps that cap intact and never makes a late RoomStreaming hide re-enter it.
                iteration.AddRange(entries.Values);
                int generation = sceneGeneration;
                for (int i = 0; i < iteration.Count; i++)
                {
                    Entry e = iteration[i];
                    // Rooms use outer barriers; physical/capped activators own the geometry volume.
                    if (e.Kind == MechanismKind.Activator && e.Component != null &&
                        !e.V2ChaseExit) UpdateOccupants(e, network);
                    // Native activation inside UpdateOccupants can trigger Reset. In that case the
                    // cached list is stale and the frame ends.
                    if (generation != sceneGeneration) return;
                }
                foreach (Entry e in iteration)
                {
                    if (e.Component == null || !e.Component.gameObject.activeInHierarchy) continue;
                    // The polling capture reuses PollSnapshot, so the published copy is cloned.
                    // Otherwise Last would be overwritten by the next poll and every later
                    // comparison would report no change.
                    MechanismState s = Capture(e, true);
                    if (s != null && !Same(e.Last, s)) Publish(e, s.Clone(), network);
                }
            }
            else
            {
                int generation = sceneGeneration;
                // At most 64 events per frame. An event applies only when it heads its key's
                // queue. When it is not at the head, or Apply fails, it is re-enqueued at the
                // tail. Example: if E1 and E2 share a key and E1 fails, E2 is also requeued, so
                // their order is preserved.
                int eventBudget = Math.Min(64, pendingEvents.Count);
                for (int i = 0; i < eventBudget; i++)
                {
                    MechanismState s = pendingEvents.Dequeue();
                    string k = Key(s.Kind, s.Scene, s.Path, s.Index);
                    Queue<MechanismState> queue = pendingEventQueues[k];
                    // TryApply also returns true when Apply throws, so a failing event is dropped
                    // instead of retried forever.
                    bool applied = queue.Peek() == s && TryApply(s);
                    if (generation != sceneGeneration) return;
                    if (applied)
                    {
                        queue.Dequeue();
                        if (queue.Count == 0) pendingEventQueues.Remove(k);
                        if (!pendingEventQueues.ContainsKey(k) && !pendingStates.ContainsKey(k)) pendingSince.Remove(k);
                    }
                    else pendingEvents.Enqueue(s);
                }
                projectionKeys.Clear();
                projectionKeys.AddRange(pendingStates.Keys);
                int count = projectionKeys.Count;
                int projectionBudget = Math.Min(64, count);
                for (int i = 0; i < projectionBudget; i++)
                {
                    // Round robin over snapshot keys. Keys with queued events are skipped so a
                    // snapshot never overtakes earlier ordered events.
                    string k = projectionKeys[(projectionCursor + i) % count];
                    if (pendingEventQueues.ContainsKey(k)) continue;
                    bool applied = TryApply(pendingStates[k]);
                    if (generation != sceneGeneration) return;
                    if (applied) { pendingStates.Remove(k); pendingSince.Remove(k); }
                }
                // Example: with 100 keys and cursor 0, this frame covers keys 0 to 63 and the
                // cursor becomes 64. The next frame covers 64 to 99 and then 0 to 27.
                projectionCursor = count == 0 ? 0 : (projectionCursor + projectionBudget) % count;
                // Any key left pending for 12 s or more starts recovery.
                foreach (float t in pendingSince.Values) if (now - t >= 12f) { resyncNeeded = true; break; }
                if (resyncNeeded) RecoverPending(network, now);
            }
        }
        /// <summary>
        /// Drops entries for other scenes and for destroyed components, restoring each to native
        /// control first.
        /// </summary>
        private void Prune()
        {
            removed.Clear();
            foreach (KeyValuePair<Component, Entry> kv in entries)
            {
                Entry entry = kv.Value;
                if (!SceneObjectIdentity.IsCurrentScene(entry.Scene)) { removed.Add(kv.Key); continue; }
                // Unity's overloaded equality treats a destroyed component as null. Only destroyed
                // components reach the code below; inactive ones stay cached.
                if (kv.Key != null) continue;
                // Native disk shelves toggle scene objects while users browse the out-of-map
                // altars. A missing, inactive cached mechanism is absence, not proof that the
                // persistent replacement is gone.
                if (entry.Kind == MechanismKind.Activator && entry.ActivationEvents != null)
                {
                    // Destroyed activators with captured events get a 30-second grace period
                    // before removal. During it, Apply can still replay their events through
                    // byKey.
                    if (entry.TombstoneUntil == 0f) entry.TombstoneUntil = Time.unscaledTime + 30f;
                    if (Time.unscaledTime < entry.TombstoneUntil) continue;
                }
                removed.Add(kv.Key);
            }
            foreach (Component key in removed)
            {
                Entry e = entries[key];
                Restore(e);
                byKey.Remove(e.Key);
                entries.Remove(key);
            }
            removed.Clear();
        }
        /// <summary>
        /// Fills a state from the live component. With polling set, it reuses the entry's
        /// PollSnapshot. It returns null when the component is not in a valid state to send, which
        /// callers treat as nothing to publish.
        /// </summary>
        private MechanismState Capture(Entry e, bool polling = false)
        {
            MechanismState s = polling ? e.PollSnapshot : null;
            if (s == null)
            {
                s = new MechanismState { Kind = e.Kind, Scene = e.Scene, Path = e.Path, Index = e.Index };
                if (polling) e.PollSnapshot = s;
            }
            // Resets the fields a reused PollSnapshot may carry from an earlier publish, so polls
            // always read as plain snapshots.
            s.Action = MechanismAction.Snapshot; s.Revision = 0; s.Initial = false;
            switch (e.Kind)
            {
                case MechanismKind.Activator:
                    var a = (ObjectActivator)e.Component;
                    // Value 1 means activated and 2 means activating. AfterActivator may add 4 for
                    // event replay.
                    s.Flags = (byte)((a.activated ? 1 : 0) | (a.activating ? 2 : 0));
                    break;
                case MechanismKind.Elevator:
                    Elevator elevator = (Elevator)e.Component;
                    // An elevator whose target stop is outside its stop array is not sent, because
                    // Apply would reject it anyway.
                    if (elevator.stops == null || elevator.targetStop < 0 || elevator.targetStop >= elevator.stops.Length)
                        return null;
                    s.Position = elevator.transform.position; s.Rotation = elevator.transform.rotation;
                    s.Point = elevator.targetStop; s.Speed = elevator.speed; s.Progress = elevator.currentSpeed;
                    s.AudioPitch = elevator.moveAud != null ? elevator.moveAud.pitch : 1f;
                    // Value 1 means activated, 2 waiting for doors, 4 component enabled and 8 move
                    // audio playing.
                    s.Flags = (byte)((elevator.activated ? 1 : 0) | (elevator.waitingForDoors ? 2 : 0) |
                        (elevator.enabled ? 4 : 0) |
                        (elevator.moveAud != null && elevator.moveAud.isPlaying ? 8 : 0));
                    break;
                case MechanismKind.SecretCode:
                    s.Point = ((SecretCode)e.Component).currentPoint;
                    s.Flags = (byte)(e.SecretSolved ? 1 : 0);
                    break;
                case MechanismKind.CampaignSwitch:
                    s.Flags = (byte)(((LimboSwitch)e.Component).beenPressed ? 1 : 0);
                    break;
                case MechanismKind.CampaignGate:
                    if (!CampaignGateAuthority.Capture((LimboSwitchLock)e.Component, s)) return null;
                    break;
                case MechanismKind.Platform:
                    MovingPlatform p = (MovingPlatform)e.Component;
                    // Platforms are sent only after route initialisation and when they have at
                    // least one point.
                    if (!p.infoSet || p.relativePoints == null || p.relativePoints.Length == 0) return null;
                    s.Position = p.transform.position; s.Rotation = p.transform.rotation;
                    s.Original = p.originalPosition; s.From = p.currentPosition; s.Target = p.targetPosition;
                    s.Point = p.currentPoint; s.Speed = p.speed;
                    s.AudioPitch = p.aud != null ? p.aud.pitch : 1f;
                    // Values 1 to 32 in order: moving, waiting, forward, first move, quick start
                    // and enabled.
                    s.Flags = (byte)((p.moving ? 1 : 0) | (p.waiting ? 2 : 0) | (p.forward ? 4 : 0) |
                        (p.onFirstMove ? 8 : 0) | (p.quickStartCurrentMove ? 16 : 0) | (p.enabled ? 32 : 0));
                    break;
                case MechanismKind.Bookshelf:
                    TerribleTasteBook b = (TerribleTasteBook)e.Component;
                    if (b.transform.parent == null || b.transform.childCount == 0 || e.Renderer == null || e.MeshCollider == null)
                        return null;
                    s.Position = b.transform.parent.position; s.Rotation = b.transform.parent.rotation;
                    // A spin on either paired book counts. While spinning, TargetRotation carries
                    // the shared destination; otherwise it equals the current rotation.
                    bool spinning = b.crt != null || (b.otherSideBook != null && b.otherSideBook.crt != null);
                    s.TargetRotation = spinning ? e.BookDestination : s.Rotation;
                    // Value 16 means spinning, 1 the component enabled, 2 the renderer shown, 4
                    // the collider enabled and 8 the first child active.
                    s.Flags = (byte)((spinning ? 16 : 0) | (b.enabled ? 1 : 0) | (e.Renderer.enabled ? 2 : 0) |
                        (e.MeshCollider.enabled ? 4 : 0) | (b.transform.GetChild(0).gameObject.activeSelf ? 8 : 0));
                    break;
            }
            return s;
        }
        /// <summary>
        /// Change test for polling. A null previous state always counts as changed. Floats use
        /// small tolerances: 0.01 for progress and pitch, 0.01 units of position, since the squared
        /// limit is 0.0001, and 0.1 degrees of rotation.
        /// </summary>
        private static bool Same(MechanismState a, MechanismState b)
        {
            return a != null && a.Flags == b.Flags && a.Point == b.Point && a.Speed == b.Speed &&
                   Mathf.Abs(a.Progress - b.Progress) < .01f && Mathf.Abs(a.AudioPitch - b.AudioPitch) < .01f &&
                   (a.Position - b.Position).sqrMagnitude < .0001f && Quaternion.Angle(a.Rotation, b.Rotation) < .1f &&
                   a.Original == b.Original && a.From == b.From && a.Target == b.Target &&
                   Quaternion.Angle(a.TargetRotation, b.TargetRotation) < .1f;
        }
        private void Publish(Entry e, MechanismState state, NetworkService n)
        {
            // The revision is assigned and Last recorded before sending. If encoding fails, Last
            // is cleared so the next poll sees a change and tries again.
            if (++revision == 0) revision = 1; state.Revision = revision; e.Last = state;
            try { n.BroadcastReliable(MessageType.MechanismState, MechanismCodec.Encode(state)); }
            catch (System.IO.InvalidDataException ex) { e.Last = null; LogInvalid(e, ex); }
        }
        private static void LogInvalid(Entry e, Exception error)
        {
            // Rate-limits warnings to one per entry every 5 seconds.
            if (Time.unscaledTime < e.NextError) return;
            e.NextError = Time.unscaledTime + 5f;
            Debug.LogWarning("Bloodlink invalid native mechanism state: " + e.Kind + " " + e.Path + ": " + error.Message);
        }
        /// <summary>
        /// Runs at most every 10 s. It discards all pending client data, then asks the host for a
        /// fresh baseline. Because attempts count from zero, requests are sent on the first three
        /// attempts only, and later attempts only log.
        /// </summary>
        private void RecoverPending(NetworkService n, float now)
        {
            if (now < nextResync) return;
            nextResync = now + 10f; resyncNeeded = false;
            pendingEvents.Clear(); pendingEventQueues.Clear(); pendingStates.Clear(); pendingSince.Clear();
            if (resyncAttempts++ < 3)
            {
                n.SendToHost(MessageType.ResyncRequest, Array.Empty<byte>());
                Debug.LogWarning("Bloodlink unresolved mechanism state: requesting authoritative world baseline.");
            }
            else Debug.LogWarning("Bloodlink mechanism recovery exhausted for this scene; unresolved states discarded.");
        }
        /// <summary>
        /// Exceptions from Apply count as handled so the queues keep moving. The failing revision
        /// is recorded as applied, so it is skipped if it arrives again, and a resync is flagged.
        /// </summary>
        private bool TryApply(MechanismState state)
        {
            try { return Apply(state); }
            catch (Exception error)
            {
                Entry failed;
                if (byKey.TryGetValue(Key(state.Kind, state.Scene, state.Path, state.Index), out failed))
                { failed.AppliedRevision = state.Revision; LogInvalid(failed, error); }
                resyncNeeded = true;
                return true;   // unrecognized components/raw route data must not monopolize the queue
            }
        }
        /// <summary>
        /// Host answer to a joining player. It runs a full discovery, then sends each capturable
        /// mechanism with a fresh revision and Initial set. Initial tells Apply to set state
        /// without replaying activator events.
        /// </summary>
        internal void SendCurrent(NetworkService n, uint player)
        {
            if (!n.IsHost) return;
            DiscoverAll();
            foreach (Entry e in entries.Values)
            {
                if (e.Component == null) continue;
                MechanismState s = Capture(e); if (s == null) continue;
                if (++revision == 0) revision = 1; s.Revision = revision; s.Initial = true;
                try { n.SendToPlayer(player, MessageType.MechanismState, MechanismCodec.Encode(s)); }
                catch (System.IO.InvalidDataException ex) { LogInvalid(e, ex); }
            }
        }
        /// <summary>
        /// Client only, and only from player id 1. A state applies at once when the session is
        /// ready and no events are queued for its key; otherwise it is queued.
        /// </summary>
        internal void Receive(uint sender, byte[] payload, NetworkService n)
        {
            if (n.IsHost || sender != 1u) return;   // Host sender never aliases local 0
            MechanismState state = MechanismCodec.DecodeState(payload);
            if (!SceneObjectIdentity.IsCurrentScene(state.Scene)) return;
            string k = Key(state.Kind, state.Scene, state.Path, state.Index);
            if (SessionReady(n) && !pendingEventQueues.ContainsKey(k) && TryApply(state)) return;
            // The pending clock starts on the first unresolved state for a key and is not
            // restarted by later ones.
            if (!pendingSince.ContainsKey(k)) pendingSince[k] = Time.unscaledTime;
            if (state.Action == MechanismAction.Snapshot || state.Initial)
            {
                // Long-stay levels can have many cage/platform mechanisms; bound state capacity at 4K.
                MechanismState existing;
                // Signed difference handles wraparound. Example: stored 4294967295 and incoming 1
                // give a difference of 2, so the incoming state is newer and replaces it. An equal
                // or older revision is dropped.
                if (pendingStates.TryGetValue(k, out existing) && (int)(state.Revision - existing.Revision) <= 0) return;
                // New keys are refused at 4096 stored keys, but an existing key can always be
                // updated. Refusing one flags a resync and clears its pending clock if nothing
                // else is queued for it.
                if (pendingStates.Count < 4096 || pendingStates.ContainsKey(k)) pendingStates[k] = state;
                else { if (!pendingEventQueues.ContainsKey(k) && !pendingStates.ContainsKey(k)) pendingSince.Remove(k); resyncNeeded = true; }
            }
            else if (pendingEvents.Count < 512)
            {   // Native physics/doors can legitimately take hundreds of ms to arrive
                // Each event goes into both the global FIFO and its key's queue. The per-key queue
                // decides whether the event at the head of the FIFO may apply.
                pendingEvents.Enqueue(state);
                Queue<MechanismState> events;
                if (!pendingEventQueues.TryGetValue(k, out events)) pendingEventQueues.Add(k, events = new Queue<MechanismState>());
                events.Enqueue(state);
            }
            else { if (!pendingEventQueues.ContainsKey(k) && !pendingStates.ContainsKey(k)) pendingSince.Remove(k); resyncNeeded = true; }
        }
        /// <summary>
        /// Resolves the state's identity to a live component of the type for its kind. Unknown
        /// kinds resolve to nothing.
        /// </summary>
        private Component Resolve(MechanismState s)
        {
            switch (s.Kind)
            {
                case MechanismKind.Activator: return SceneObjectIdentity.Resolve<ObjectActivator>(s.Scene, s.Path, s.Index);
                case MechanismKind.Elevator: return SceneObjectIdentity.Resolve<Elevator>(s.Scene, s.Path, s.Index);
                case MechanismKind.Platform: return SceneObjectIdentity.Resolve<MovingPlatform>(s.Scene, s.Path, s.Index);
                case MechanismKind.SecretCode: return SceneObjectIdentity.Resolve<SecretCode>(s.Scene, s.Path, s.Index);
                case MechanismKind.CampaignSwitch: return SceneObjectIdentity.Resolve<LimboSwitch>(s.Scene, s.Path, s.Index);
                case MechanismKind.CampaignGate: return SceneObjectIdentity.Resolve<LimboSwitchLock>(s.Scene, s.Path, s.Index);
                case MechanismKind.Bookshelf: return SceneObjectIdentity.Resolve<TerribleTasteBook>(s.Scene, s.Path, s.Index);
                default: return null;
            }
        }
        /// <summary>
        /// Applies one received state. Returning false leaves it pending for a later frame.
        /// Returning true means it is done, including when it is stale. AppliedRevision only
        /// advances when every step succeeds.
        /// </summary>
        private bool Apply(MechanismState s)
        {
            Component c = Resolve(s); Entry e;
            // When the component does not resolve, only cached activators with captured events
            // continue, and for them only event replay runs.
            if (c == null)
            {
                // Shelves/crates are native-disabled while inactive but remain the same object.
                // The captured UnityEvent lets a queued event reassert its wall animation.
                if (!byKey.TryGetValue(Key(s.Kind, s.Scene, s.Path, s.Index), out e) ||
                    e.Kind != MechanismKind.Activator || e.ActivationEvents == null) return false;
            }
            else e = Get(c, s.Kind);
            if (e == null) return false;
            // A state at or behind the last applied revision counts as done without touching the
            // component.
            if ((int)(s.Revision - e.AppliedRevision) <= 0 && e.AppliedRevision != 0) return true;
            // Both are undone in the finally block, so early returns and exceptions cannot leave
            // IsApplying stuck or the item scenario open.
            applyDepth++; ItemSync.BeginScenario();
            try
            {
                switch (s.Kind)
                {
                    case MechanismKind.Activator:
                        var a = c as ObjectActivator;
                        // Cancelling the pending Activate stops a local delayed activation from
                        // firing over the host's flags.
                        if (a != null) { a.CancelInvoke("Activate"); a.activated = (s.Flags & 1) != 0; a.activating = (s.Flags & 2) != 0; }
                        // Checkpoint enablement preserves the native passage; only an actual
                        // Activate/Deactivate request mutates its authored geometry.
                        if (e.V2ChaseExit && (s.Flags & 1) != 0) EncounterRecovery.MarkV2ChaseExit(e.ChaseExitPosition);
                        // Events run only for live action states with the events flag, never for
                        // snapshots sent on join. Activate invokes the list, or the chase-exit
                        // geometry; Deactivate reverts it.
                        if (!s.Initial && (s.Flags & 4) != 0)
                        {
                            if (s.Action == MechanismAction.Activate)
                            {
                                if (e.V2ChaseExit) V2ChasePassage.ApplyGeometry(e.ActivationEvents);
                                else if (e.ActivationEvents != null) e.ActivationEvents.Invoke("");
                            }
                            else if (s.Action == MechanismAction.Deactivate)
                            {
                                if (e.ActivationEvents != null) e.ActivationEvents.Revert();
                            }
                            Plugin.AcknowledgeNativeMechanism(e.ActivationEvents);
                        }
                        break;
                    case MechanismKind.SecretCode:
                        // A code with no text, or positions beyond its length, stays pending
                        // instead of being applied.
                        var code = (SecretCode)c; if (string.IsNullOrEmpty(code.code) || s.Point > code.code.Length || s.BeforePoint > code.code.Length) return false;
                        bool solved = (s.Flags & 1) != 0;
                        // onSuccess runs only on a change in solved, so a repeated state does not
                        // fire it twice.
                        if (e.SecretSolved != solved)
                        {
                            e.SecretSolved = solved;
                            if (solved) code.onSuccess?.Invoke("");
                            else if (code.revertEventOnFailure) code.onSuccess?.Revert();
                        }
                        code.currentPoint = s.Point; Plugin.AcknowledgeNativeMechanism(code.onSuccess); break;
                    case MechanismKind.CampaignSwitch:
                        var campaignSwitch = (LimboSwitch)c;
                        // Only a pressed state acts. An unpressed state, or a switch already
                        // pressed, needs nothing. If the press cannot be applied, the state stays
                        // pending.
                        if ((s.Flags & 1) != 0 && !campaignSwitch.beenPressed &&
                            !CampaignSwitchAuthority.Apply(campaignSwitch)) return false;
                        break;
                    case MechanismKind.CampaignGate:
                        if (!CampaignGateAuthority.Apply((LimboSwitchLock)c, s, ref e.CampaignGateOpened)) return false;
                        break;
                    case MechanismKind.Bookshelf:
                        var book = (TerribleTasteBook)c; if (book.transform.parent == null) return false;
                        // Stops local spin coroutines on both books, so they do not fight the
                        // host-driven rotation that FixedUpdate applies.
                        if (book.crt != null) { book.StopCoroutine(book.crt); book.crt = null; }
                        if (book.otherSideBook != null && book.otherSideBook.crt != null) { book.otherSideBook.StopCoroutine(book.otherSideBook.crt); book.otherSideBook.crt = null; }
                        // Only the first applied state snaps the shelf. Later states are reached
                        // by rotating toward Remote in FixedUpdate.
                        if (e.AppliedRevision == 0) book.transform.parent.SetPositionAndRotation(s.Position, s.Rotation);
                        e.Remote = s; e.ReceivedAt = Time.unscaledTime;
                        book.enabled = (s.Flags & 1) != 0; e.Renderer.enabled = (s.Flags & 2) != 0;
                        e.MeshCollider.enabled = (s.Flags & 4) != 0; book.transform.GetChild(0).gameObject.SetActive((s.Flags & 8) != 0);
                        Plugin.AcknowledgeNativeObject(book.transform.GetChild(0).gameObject);
                        e.BookApplied = true;
                        break;
                    case MechanismKind.Elevator:
                        Elevator elevator = (Elevator)c;
                        // A target stop outside the stop array leaves the state pending.
                        if (elevator.stops == null || s.Point >= elevator.stops.Length) return false;
                        elevator.targetStop = s.Point; elevator.speed = s.Speed; elevator.currentSpeed = s.Progress;
                        elevator.activated = (s.Flags & 1) != 0; elevator.waitingForDoors = (s.Flags & 2) != 0;
                        elevator.enabled = (s.Flags & 4) != 0;
                        elevator.UpdateButtons(s.Point);
                        if (elevator.buttons != null) foreach (GameObject button in elevator.buttons) Plugin.AcknowledgeNativeObject(button);
                        UpdateReplicaMotion(e, s);
                        if (elevator.moveAud != null) { elevator.moveAud.pitch = s.AudioPitch;
                            if ((s.Flags & 8) != 0 && !elevator.moveAud.isPlaying) elevator.moveAud.Play();
                            else if ((s.Flags & 8) == 0) elevator.moveAud.Stop(); }
                        break;
                    case MechanismKind.Platform:
                        // Initialises the route if needed and rejects points outside it. NextPoint
                        // is cancelled both before and after the fields are written, so no local
                        // wait schedules the next leg.
                        var p = (MovingPlatform)c; if (!p.infoSet) p.SetInfo(); if (p.relativePoints == null || s.Point >= p.relativePoints.Length) return false;
                        p.CancelInvoke("NextPoint");
                        p.originalPosition = s.Original; p.currentPosition = s.From; p.targetPosition = s.Target; p.currentPoint = s.Point; p.speed = s.Speed;
                        p.moving = (s.Flags & 1) != 0; p.waiting = (s.Flags & 2) != 0; p.forward = (s.Flags & 4) != 0;
                        p.onFirstMove = (s.Flags & 8) != 0; p.quickStartCurrentMove = (s.Flags & 16) != 0;
                        p.enabled = (s.Flags & 32) != 0; p.CancelInvoke("NextPoint");
                        // Example: two positions 1 unit apart received 0.1 s apart give a speed of
                        // 10. With a platform speed of 3 the cap is max(1, 6) = 6, so the velocity
                        // is zeroed instead of extrapolated.
                        if (e.Remote != null) { float dt = Mathf.Max(.02f, Time.unscaledTime - e.ReceivedAt);
                            e.Velocity = (s.Position - e.Remote.Position) / dt;
                            if (e.Velocity.magnitude > Mathf.Max(1f, s.Speed * 2f)) e.Velocity = Vector3.zero; }
                        e.ReceivedAt = Time.unscaledTime; e.Remote = s;
                        // The body is made kinematic once, and its original setting is kept for
                        // Restore.
                        if (e.Body != null && !e.BodyCaptured) { e.BodyCaptured = true; e.OriginalKinematic = e.Body.isKinematic; e.Body.isKinematic = true; }
                        if (p.aud != null) { p.aud.pitch = s.AudioPitch;
                            // Move audio follows the replicated moving flag: it loops the move
                            // sound while moving and stops it when the platform halts with that
                            // clip loaded.
                            if (p.moving && p.moveSound != null && !p.aud.isPlaying) { p.aud.clip = p.moveSound; p.aud.loop = true; p.aud.Play(); }
                            else if (!p.moving && p.aud.clip == p.moveSound) p.aud.Stop(); }
                        if (e.AppliedRevision == 0) { p.transform.SetPositionAndRotation(s.Position, s.Rotation); if (e.Body != null) e.Body.position = s.Position; }
                        break;
                }
                e.AppliedRevision = s.Revision; return true;
            }
            finally { ItemSync.EndScenario(null); applyDepth--; }
        }
        /// <summary>
        /// Shared elevator motion bookkeeping. It estimates velocity from the previous remote state
        /// with a minimum 0.02 s interval, captures the body as kinematic once, and snaps the
        /// transform on the first applied state.
        /// </summary>
        private void UpdateReplicaMotion(Entry e, MechanismState s)
        {
            if (e.Remote != null) { float dt = Mathf.Max(.02f, Time.unscaledTime - e.ReceivedAt);
                e.Velocity = (s.Position - e.Remote.Position) / dt;
                // The speed bound uses the absolute speed, so a negative authored speed still
                // gives a positive limit.
                if (e.Velocity.magnitude > Mathf.Max(1f, Mathf.Abs(s.Speed) * 2f)) e.Velocity = Vector3.zero; }
            e.ReceivedAt = Time.unscaledTime; e.Remote = s;
            if (e.Body != null && !e.BodyCaptured) { e.BodyCaptured = true; e.OriginalKinematic = e.Body.isKinematic; e.Body.isKinematic = true; }
            if (e.AppliedRevision == 0) { e.Component.transform.SetPositionAndRotation(s.Position, s.Rotation); if (e.Body != null) e.Body.position = s.Position; }
        }
        /// <summary>
        /// Client-only smoothing toward the latest host state. Bookshelves rotate toward their
        /// remote rotation; platforms and elevators follow an extrapolated position.
        /// </summary>
        internal void FixedUpdate(NetworkService n, float dt)
        {
            if (!SessionReady(n) || n.IsHost) return;
            // Shared bookshelf transform drives every parented skull for this replica.
            movedBookshelves.Clear();
            foreach (Entry e in entries.Values)
            {
                if (e.Component == null || e.Remote == null || !e.Component.gameObject.activeInHierarchy) continue;
                if (e.Kind == MechanismKind.Bookshelf)
                {
                    Transform parent = e.Component.transform.parent;
                    // Both books of a pair share one parent; the set keeps the parent from being
                    // rotated twice in one step. Example: with dt = 0.02 the step is max(1, 3.6) =
                    // 3.6 degrees.
                    if (parent != null && movedBookshelves.Add(parent))
                        parent.SetPositionAndRotation(e.Remote.Position,
                            Quaternion.RotateTowards(parent.rotation, e.Remote.Rotation,
                                Mathf.Max(1f, 180f * dt)));
                    continue;
                }
                if (e.Kind != MechanismKind.Platform && e.Kind != MechanismKind.Elevator) continue;
                var p = e.Component as MovingPlatform;
                MechanismState s = e.Remote;
                // Extrapolates from the last received position for at most 0.12 s, so a stalled
                // stream cannot carry the replica far past the host.
                Vector3 predicted = s.Position + e.Velocity * Mathf.Clamp(Time.unscaledTime - e.ReceivedAt, 0f, .12f);
                Vector3 from = e.Body != null ? e.Body.position : e.Component.transform.position;
                // A replica more than 8 units from the prediction snaps to it. Otherwise it moves
                // at max(20, 2 × |speed|) units per second. Example: speed 15 and dt 0.02 allow
                // 0.6 units.
                Vector3 moved = (predicted - from).sqrMagnitude > 64f ? predicted :
                    Vector3.MoveTowards(from, predicted, Mathf.Max(20f, Mathf.Abs(s.Speed) * 2f) * dt);
                // Moves through the rigidbody when there is one, unless it belongs to a platform
                // that does not use it; in that case the transform is set directly.
                if (e.Body != null && (p == null || p.useRigidbody)) { e.Body.MovePosition(moved); e.Body.MoveRotation(s.Rotation); }
                else e.Component.transform.SetPositionAndRotation(moved, s.Rotation);
            }
        }
        /// <summary>
        /// Returns a cached mechanism to native control when it is pruned or on Reset.
        /// </summary>
        private void Restore(Entry e)
        {
            if (e.Component == null) return;
            if (e.Kind == MechanismKind.Activator)
            {
                // The activator's occupancy is set from whether the local player is actually
                // touching it now. LocalInside is used only when no local player exists in the
                // same scene.
                bool local = MonoSingleton<NewMovement>.TryGetInstance(out NewMovement movement) &&
                    movement != null && movement.gameObject.scene == e.Component.gameObject.scene
                        ? Touching(e, movement.transform.position) : e.LocalInside;
                ((ObjectActivator)e.Component).playerIn = local ? 1 : 0;
            }
            // A bookshelf left mid-spin by replication is set to its target rotation and made
            // interactive again. Otherwise its stopped coroutine would leave it half-turned and
            // disabled.
            if (e.Kind == MechanismKind.Bookshelf && e.BookApplied && e.Remote != null && (e.Remote.Flags & 16) != 0)
            {
                var b = (TerribleTasteBook)e.Component;
                if (b.transform.parent != null) b.transform.parent.rotation = e.Remote.TargetRotation;
                b.enabled = true; if (e.Renderer != null) e.Renderer.enabled = true;
                if (e.MeshCollider != null) e.MeshCollider.enabled = true;
                if (b.transform.childCount > 0) b.transform.GetChild(0).gameObject.SetActive(false);
                if (b.otherSideBook != null) b.otherSideBook.enabled = true;
            }
            if ((e.Kind == MechanismKind.Platform || e.Kind == MechanismKind.Elevator) && e.BodyCaptured)
            {
                // Restores the kinematic setting captured in Apply.
                if (e.Body != null) e.Body.isKinematic = e.OriginalKinematic;
                Elevator elevator = e.Component as Elevator;
                if (elevator != null) elevator.doorsFailsafe = 0f;   // native failsafe, not a timer
                MovingPlatform p = e.Component as MovingPlatform;
                // Native authored waits must not remain frozen after the local session leaves.
                if (p != null && p.waiting && p.isActiveAndEnabled)
                {
                    p.CancelInvoke("NextPoint");
                    p.Invoke("NextPoint", Mathf.Max(0f, p.moveDelay));
                }
            }
        }
        /// <summary>
        /// LocalViewCulling is reset before the reentry guard, so it runs even during a nested
        /// call. The generation bump makes interrupted Update loops return.
        /// </summary>
        internal void Reset()
        {
            LocalViewCulling.Reset();
            if (resetting) return;
            resetting = true; sceneGeneration++;
            // Each entry is restored under its own try, so one failure does not skip the rest. The
            // copy is needed because native callbacks could otherwise change the dictionary during
            // enumeration.
            try { foreach (Entry e in new List<Entry>(entries.Values)) { try { Restore(e); } catch (Exception error) { LogInvalid(e, error); } } }
            finally { resetting = false; }
            entries.Clear(); byKey.Clear(); pendingEvents.Clear(); pendingEventQueues.Clear(); pendingStates.Clear(); iteration.Clear();
            requests.Clear(); requestRate.Clear(); removed.Clear(); pendingSince.Clear(); projectionKeys.Clear();
            movedBookshelves.Clear();
            projectionCursor = resyncAttempts = 0; resyncNeeded = false;
            nextDiscovery = nextCapture = nextResync = 0f; revision = requestSequence = 0;
            discoveryStage = 0; discoveryComponents = null; discoveryCursor = 0;
        }
        /// <summary>
        /// Drops a departed player's request sequence and rate state, so a later player with the
        /// same id starts clean.
        /// </summary>
        internal void Forget(uint player) { requests.Remove(player); requestRate.Remove(player); }
    }
}
