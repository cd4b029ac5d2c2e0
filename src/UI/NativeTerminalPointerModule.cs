using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace ULTRAKILL.Bloodlink.UI;

/// <summary>
/// The terminal's own input module. It reads the mouse directly and delivers pointer events to
/// the terminal canvas, so the panel works whatever state the game's input actions are in. The
/// plug-in pumps it every frame; the event system may also call Process, and a frame is handled
/// once.
/// </summary>
internal sealed class NativeTerminalPointerModule : BaseInputModule
{
    private readonly List<RaycastResult> hits = new List<RaycastResult>();
    private PointerEventData pointer;
    private int pumpedFrame = -1;

    public override void Process()
    {
        Pump();
    }

    internal void Pump()
    {
        Mouse mouse = Mouse.current;
        if (!isActiveAndEnabled || eventSystem == null || mouse == null || pumpedFrame == Time.frameCount) return;
        pumpedFrame = Time.frameCount;
        if (pointer == null) pointer = new PointerEventData(eventSystem) { button = PointerEventData.InputButton.Left };

        Vector2 position = mouse.position.ReadValue();
        pointer.delta = position - pointer.position;
        pointer.position = position;
        pointer.scrollDelta = mouse.scroll.ReadValue();
        hits.Clear();
        eventSystem.RaycastAll(pointer, hits);
        pointer.pointerCurrentRaycast = FindFirstRaycast(hits);
        GameObject target = pointer.pointerCurrentRaycast.gameObject;
        HandlePointerExitAndEnter(pointer, target);

        if (mouse.leftButton.wasPressedThisFrame) Press(target);
        if (pointer.pointerDrag != null && mouse.leftButton.isPressed) Drag();
        if (mouse.leftButton.wasReleasedThisFrame) Release(target);
        if (target != null && pointer.scrollDelta.sqrMagnitude > 0f)
            ExecuteEvents.ExecuteHierarchy(target, pointer, ExecuteEvents.scrollHandler);
        // The selected field gets its per-frame update, which is where text input is read.
        if (eventSystem.currentSelectedGameObject != null)
            ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, GetBaseEventData(), ExecuteEvents.updateSelectedHandler);
    }

    private void Press(GameObject target)
    {
        pointer.eligibleForClick = true;
        pointer.dragging = false;
        pointer.useDragThreshold = true;
        pointer.pressPosition = pointer.position;
        pointer.pointerPressRaycast = pointer.pointerCurrentRaycast;
        // Pressing anything that is not the selected object drops the selection; a selectable
        // that is pressed selects itself.
        if (ExecuteEvents.GetEventHandler<ISelectHandler>(target) != eventSystem.currentSelectedGameObject)
            eventSystem.SetSelectedGameObject(null);
        GameObject pressed = target != null ? ExecuteEvents.ExecuteHierarchy(target, pointer, ExecuteEvents.pointerDownHandler) : null;
        if (pressed == null) pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
        pointer.pointerPress = pressed;
        pointer.rawPointerPress = target;
        pointer.clickTime = Time.unscaledTime;
        pointer.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
        if (pointer.pointerDrag != null)
            ExecuteEvents.Execute(pointer.pointerDrag, pointer, ExecuteEvents.initializePotentialDrag);
    }

    private void Drag()
    {
        if (!pointer.dragging)
        {
            float threshold = eventSystem.pixelDragThreshold;
            if (pointer.useDragThreshold && (pointer.position - pointer.pressPosition).sqrMagnitude < threshold * threshold) return;
            ExecuteEvents.Execute(pointer.pointerDrag, pointer, ExecuteEvents.beginDragHandler);
            pointer.dragging = true;
            // Once a drag starts, a different pressed object is released without a click.
            if (pointer.pointerPress != pointer.pointerDrag)
            {
                if (pointer.pointerPress != null)
                    ExecuteEvents.Execute(pointer.pointerPress, pointer, ExecuteEvents.pointerUpHandler);
                pointer.eligibleForClick = false;
                pointer.pointerPress = null;
                pointer.rawPointerPress = null;
            }
        }
        ExecuteEvents.Execute(pointer.pointerDrag, pointer, ExecuteEvents.dragHandler);
    }

    private void Release(GameObject target)
    {
        if (pointer.pointerPress != null)
        {
            ExecuteEvents.Execute(pointer.pointerPress, pointer, ExecuteEvents.pointerUpHandler);
            // A click needs the release over the object that took the press.
            if (pointer.eligibleForClick && ExecuteEvents.GetEventHandler<IPointerClickHandler>(target) == pointer.pointerPress)
                ExecuteEvents.Execute(pointer.pointerPress, pointer, ExecuteEvents.pointerClickHandler);
        }
        if (pointer.pointerDrag != null && pointer.dragging)
            ExecuteEvents.Execute(pointer.pointerDrag, pointer, ExecuteEvents.endDragHandler);
        pointer.eligibleForClick = false;
        pointer.pointerPress = null;
        pointer.rawPointerPress = null;
        pointer.pointerDrag = null;
        pointer.dragging = false;
    }

    protected override void OnDisable()
    {
        // Hovered objects get their exit, so no button stays highlighted while the module is off.
        if (pointer != null)
        {
            HandlePointerExitAndEnter(pointer, null);
            pointer.pointerPress = null;
            pointer.pointerDrag = null;
            pointer.dragging = false;
        }
        base.OnDisable();
    }
}
