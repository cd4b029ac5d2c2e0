/*
 * Recognises a specific enemy-triggered ObjectActivator in Level 4-4 from its persistent
 * listeners. It can also replay only the object on/off lists of an UltrakillEvent, without
 * invoking the event's other effects.
 */
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels;

internal static class V2ChasePassage
{
    internal static bool IsExit(ObjectActivator activator)
    {
        // Non-enemy activators and any other scene are rejected before the listeners are
        // inspected.
        if (activator == null || !activator.forEnemies || !SceneObjectIdentity.IsCurrentScene("Level 4-4")) return false;
        var events = activator.events?.onActivate;
        if (events == null) return false;
        V2 undie = null, slide = null;
        bool teleport = false;
        for (int i = 0; i < events.GetPersistentEventCount(); i++)
        {
            var t = events.GetPersistentTarget(i);
            string m = events.GetPersistentMethodName(i);
            // Each listener is matched by target type and method name. A later Undie or SlideOnly
            // listener overwrites an earlier one, so the last match wins.
            if (t is V2 v) { if (m == "Undie") undie = v; if (m == "SlideOnly") slide = v; }
            teleport |= t is TeleportObject && m == "Teleport";
        }
        // Both calls must target the same V2, and a TeleportObject.Teleport listener must also be
        // present.
        return undie != null && undie == slide && teleport;
    }
    /// <summary>
    /// Objects are disabled before any are enabled, so an object listed in both arrays ends active.
    /// Null arrays and null entries are skipped.
    /// </summary>
    internal static void ApplyGeometry(UltrakillEvent evt)
    {
        if (evt == null) return;
        if (evt.toDisActivateObjects != null)
            foreach (var o in evt.toDisActivateObjects) if (o != null) o.SetActive(false);
        if (evt.toActivateObjects != null)
            foreach (var o in evt.toActivateObjects) if (o != null) o.SetActive(true);
    }
}
