/*
 * Tracks paired TV portals in Level 8 scenes and decides which screen of each pair is active while
 * connected. Prime and RegisterCheckpointRooms collect candidate portals and ChannelChanger
 * activators into routes, keyed by both peer objects. TryHandleActivation then intercepts
 * activation calls for those objects and records the wanted screen in the route's
 * FraudTvRoutePolicy instead of letting the switch happen. Traversed records passage through the
 * original screen. Update applies each policy's choice with SetActive under the applying flag, so
 * its own changes bypass the interception.
 */
using System.Collections.Generic;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels
{
    using Portal = global::ULTRAKILL.Portal.Portal;

    // Level 8 scenes have an authored physical TV pair: walking into the mirror
    // swaps both screens in place.  The plan resolves that edge into a sticky
    // route change that fails closed on other event shapes.
    internal sealed class FraudTvRoutePolicy
    {
        /// <summary>
        /// Set only by CrossOriginal and never cleared, so once passed the original stays passed
        /// for this policy's lifetime.
        /// </summary>
        internal bool PassedOriginal { get; private set; }
        internal bool WantsAlternative { get; private set; }
        /// <summary>
        /// The alternative is shown only after both a request for it and a passage through the
        /// original; a request alone leaves the original active.
        /// </summary>
        internal bool UseAlternative { get { return PassedOriginal && WantsAlternative; } }
        /// <summary>
        /// A pair that already shows the alternative starts with both flags set, so it keeps
        /// showing it.
        /// </summary>
        internal FraudTvRoutePolicy(bool alreadyAlternative)
        {
            PassedOriginal = WantsAlternative = alreadyAlternative;
        }
        /// <summary>
        /// Only activations change the wish: a deactivation is ignored, and a later activation of
        /// the original turns the wish back off.
        /// </summary>
        internal void Request(bool alternative, bool active) { if (active) WantsAlternative = alternative; }
        internal void CrossOriginal() { PassedOriginal = true; }
    }

    internal static class FraudTvPassage
    {
        private sealed class Route
        {
            internal Portal Original;
            internal Portal Alternative;
            internal FraudTvRoutePolicy Policy;
        }

        /// <summary>
        /// Maps both the original and the alternative portal object to their shared Route.
        /// </summary>
        private static readonly Dictionary<GameObject, Route> routes = new Dictionary<GameObject, Route>();
        /// <summary>
        /// Holds TV portals that are alone under their parent, those parents, and the parents of
        /// registered pairs; while enabled, deactivating any of these while it is active is
        /// refused.
        /// </summary>
        private static readonly HashSet<GameObject> singleScreens = new HashSet<GameObject>();
        /// <summary>
        /// Every authored TV portal found so far; it grows across Register calls until Prime clears
        /// it.
        /// </summary>
        private static readonly HashSet<GameObject> candidates = new HashSet<GameObject>();
        /// <summary>
        /// Checkpoint rooms already registered, so each room is scanned once.
        /// </summary>
        private static readonly HashSet<GameObject> checkpointRooms = new HashSet<GameObject>();
        private static readonly List<Route> pairs = new List<Route>();
        /// <summary>
        /// Handle of the scene last primed; -1 matches no scene, which keeps Enabled false.
        /// </summary>
        private static int sceneHandle = -1;
        /// <summary>
        /// True while Update toggles screens, so TryHandleActivation lets those changes through.
        /// </summary>
        private static bool applying;
        /// <summary>
        /// Whether policies have been rebuilt from the live screens this session; Prime sets it
        /// when already connected, and ResetSession clears it.
        /// </summary>
        private static bool sessionObserved;
        internal static void ResetSession() { sessionObserved = false; }

        private static bool FraudScene(Scene scene)
        {
            // A scene qualifies if either the current scene name or the given scene's name starts
            // with the prefix.
            return (SceneHelper.CurrentScene ?? "").StartsWith("Level 8-", System.StringComparison.Ordinal)
                || scene.name.StartsWith("Level 8-", System.StringComparison.Ordinal);
        }
        private static bool Enabled
        {
            get
            {
                BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
                if (plugin == null || !plugin.IsConnected) return false;
                // Requires the active scene to be the one last primed, so routes from another
                // scene are never acted on.
                if (SceneManager.GetActiveScene().handle != sceneHandle) return false;
                return FraudScene(SceneManager.GetActiveScene());
            }
        }

        internal static void Prime(Scene scene)
        {
            // Only the active scene is primed; other scene loads leave the existing state
            // untouched.
            if (scene != SceneManager.GetActiveScene()) return;
            routes.Clear();
            singleScreens.Clear();
            candidates.Clear();
            checkpointRooms.Clear();
            pairs.Clear();
            sceneHandle = scene.handle;
            // If not connected at prime time, the first later observation rebuilds every policy
            // from the screens as they are then.
            sessionObserved = BloodlinkPlugin.Instance != null
                && BloodlinkPlugin.Instance.IsConnected;
            if (!FraudScene(scene)) return;
            Register(SceneQuery.Find<Portal>(true),
                SceneQuery.Find<ObjectActivator>(true), scene);
        }

        internal static void RegisterCheckpointRooms(CheckPoint checkpoint)
        {
            // Rooms from another scene or from a non-Level 8 scene are ignored.
            if (checkpoint == null || checkpoint.newRooms == null
                || checkpoint.gameObject.scene.handle != sceneHandle
                || !FraudScene(checkpoint.gameObject.scene))
            {
                return;
            }
            foreach (GameObject room in checkpoint.newRooms)
            {
                // HashSet.Add returns false for a room already seen, so duplicates are skipped.
                if (room == null || !checkpointRooms.Add(room)) continue;
                Register(room.GetComponentsInChildren<Portal>(true),
                    room.GetComponentsInChildren<ObjectActivator>(true),
                    room.scene);
            }
        }

        private static void Register(Portal[] portals, ObjectActivator[] switchers, Scene scene)
        {
            foreach (Portal portal in portals)
            {
                if (!AuthoredTv(portal, scene)) continue;
                candidates.Add(portal.gameObject);
                // With true, GetComponentsInChildren counts inactive portals too, so only a parent
                // with one portal in total marks a single-screen TV.
                if (portal.transform.parent.GetComponentsInChildren<Portal>(true).Length == 1)
                {
                    singleScreens.Add(portal.gameObject);
                    singleScreens.Add(portal.transform.parent.gameObject);
                }
            }
            // candidates is cumulative, so a call that finds no new portals can still pair
            // activators against earlier ones.
            if (candidates.Count == 0) return;
            foreach (ObjectActivator switcher in switchers)
            {
                if (switcher == null || switcher.gameObject.scene != scene
                    || switcher.name != "ChannelChanger"
                    || SceneObjectIdentity.IsCheckpointBackup(switcher.transform)
                    || switcher.events == null) continue;
                // Only switchers without bound persistent listeners can be
                // canonical.
                if (switcher.events.onActivate != null
                    && switcher.events.onActivate.GetPersistentEventCount() != 0)
                    continue;
                if (switcher.events.onDisActivate != null
                    && switcher.events.onDisActivate.GetPersistentEventCount() != 0)
                    continue;
                // The deactivation list must name exactly one candidate, the original, and the
                // activation list exactly one other, the alternative, both under the same TV
                // parent.
                Portal original = SingleTv(switcher.events.toDisActivateObjects);
                Portal alternative = SingleTv(switcher.events.toActivateObjects);
                if (original == null || alternative == null
                    || original == alternative
                    || original.transform.parent != alternative.transform.parent)
                {
                    continue;
                }
                // Equal TV entries are the same mirror threshold, not two
                // candidate destinations.
                if ((original.entry.position - alternative.entry.position)
                        .sqrMagnitude > .0001f
                    || Quaternion.Angle(original.entry.rotation,
                        alternative.entry.rotation) > .1f)
                {
                    continue;
                }
                Route route = new Route
                {
                    Original = original,
                    Alternative = alternative,
                    Policy = new FraudTvRoutePolicy(
                        !original.gameObject.activeSelf
                        && alternative.gameObject.activeSelf)
                };
                // The first switcher to claim either portal wins, and later switchers touching a
                // routed portal are skipped.
                if (routes.ContainsKey(original.gameObject)
                    || routes.ContainsKey(alternative.gameObject))
                {
                    continue;
                }
                pairs.Add(route);
                routes.Add(original.gameObject, route);
                routes.Add(alternative.gameObject, route);
                // Neither peer is the sole physical screen for unrelated
                // activators; the logical route is identified separately from
                // the presently active object.
                singleScreens.Remove(original.gameObject);
                singleScreens.Remove(alternative.gameObject);
                // The shared parent is marked instead, so deactivating the whole TV is still
                // refused.
                singleScreens.Add(original.transform.parent.gameObject);
            }
        }

        private static bool AuthoredTv(Portal portal, Scene scene)
        {
            return portal != null && portal.gameObject.scene == scene
                && portal.entry != null && portal.exit != null
                && !portal.mirror
                && portal.transform.parent != null
                && portal.transform.parent.name == "TV"
                && SceneObjectIdentity.HasPrimedIdentity(portal.transform)
                && !SceneObjectIdentity.IsCheckpointBackup(portal.transform);
        }

        /// <summary>
        /// Returns the one candidate portal among the targets, or null when there are none or more
        /// than one.
        /// </summary>
        private static Portal SingleTv(GameObject[] targets)
        {
            Portal found = null;
            if (targets == null) return null;
            foreach (GameObject target in targets)
            {
                if (target == null || !candidates.Contains(target)) continue;
                Portal portal = target.GetComponent<Portal>();
                if (found != null) return null;
                found = portal;
            }
            return found;
        }

        /// <summary>
        /// Returns true when it decided the call, and allow then tells the caller whether to let it
        /// proceed; false means the caller acts as usual. For a route peer every activation and
        /// deactivation is suppressed and only recorded as a request. For a single screen only
        /// deactivation of an active object is suppressed. Example: activating the alternative sets
        /// WantsAlternative but leaves the screens as they are until Update.
        /// </summary>
        internal static bool TryHandleActivation(GameObject target, bool active,
            out bool allow)
        {
            allow = true;
            if (applying || target == null) return false;
            bool routeTarget = routes.TryGetValue(target, out Route route);
            if (!routeTarget && !singleScreens.Contains(target)) return false;
            if (!Enabled || SceneObjectIdentity.IsCheckpointBackup(target.transform))
                return false;
            // Observing first ensures the rebuild from live screens happens before this request is
            // recorded, so the request is not discarded.
            ObserveSession();
            if (routeTarget)
            {
                if (route.Original == null || route.Alternative == null) return false;
                route.Policy.Request(target == route.Alternative.gameObject, active);
                allow = false;
                return true;
            }
            if (!active && target.activeSelf)
            {
                allow = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only passage through a route's original portal counts; the alternative's traversal and
        /// unrouted portals are ignored.
        /// </summary>
        internal static void Traversed(Portal portal)
        {
            if (!Enabled || portal == null
                || !routes.TryGetValue(portal.gameObject, out Route route)
                || route.Original != portal) return;
            ObserveSession();
            route.Policy.CrossOriginal();
        }

        /// <summary>
        /// Runs once per session and resets every pair's policy from which peer is active now,
        /// discarding requests and crossings recorded before it.
        /// </summary>
        private static void ObserveSession()
        {
            if (sessionObserved) return;
            sessionObserved = true;
            foreach (Route route in pairs)
            {
                if (route.Original != null && route.Alternative != null)
                {
                    route.Policy = new FraudTvRoutePolicy(
                        !route.Original.gameObject.activeSelf
                        && route.Alternative.gameObject.activeSelf);
                }
            }
        }

        // Reasserts each pair's chosen route once the peers' scene snapshots
        // are ready.
        internal static void Update()
        {
            // Nothing is applied while shared-world simulation is blocked.
            if (!Enabled
                || !BloodlinkPlugin.Instance.Network.SceneSnapshotSyncReady
                || SceneLoadPatch.BlocksSharedWorldSimulation) return;
            ObserveSession();
            // applying must be set before any SetActive so the resulting activation calls skip
            // TryHandleActivation, and the finally block clears it even if a toggle throws.
            applying = true;
            try
            {
                foreach (Route route in pairs)
                {
                    // Pairs with a destroyed peer, or whose original is a checkpoint backup, are
                    // left alone.
                    if (route.Original == null || route.Alternative == null
                        || SceneObjectIdentity.IsCheckpointBackup(
                            route.Original.transform)) continue;
                    bool useAlternative = route.Policy.UseAlternative;
                    GameObject deactivate = useAlternative
                        ? route.Original.gameObject : route.Alternative.gameObject;
                    GameObject activate = useAlternative
                        ? route.Alternative.gameObject : route.Original.gameObject;
                    // Each object is toggled only when its state differs, so repeated calls change
                    // nothing once the pair is settled.
                    if (deactivate.activeSelf) deactivate.SetActive(false);
                    if (!activate.activeSelf) activate.SetActive(true);
                }
            }
            finally
            {
                applying = false;
            }
        }
    }
}
