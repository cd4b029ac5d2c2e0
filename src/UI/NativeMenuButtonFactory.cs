using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.UI;

/// <summary>
/// Clones one of the game's own menu buttons, so Bloodlink buttons keep the native sprite, font
/// and open effect.
/// </summary>
internal static class NativeMenuButtonFactory
{
    /// <summary>
    /// The clone is created under parent, named name, left inactive so the caller configures it
    /// before it wakes, shows label on every text, and runs only clicked (or nothing) when pressed:
    /// the listeners copied from the source are dropped.
    /// </summary>
    internal static GameObject Clone(Button source, Transform parent, string name, string label, UnityAction clicked)
    {
        GameObject clone = Object.Instantiate(source.gameObject, parent, false);
        clone.SetActive(false);
        clone.name = name;
        foreach (TMP_Text text in clone.GetComponentsInChildren<TMP_Text>(true))
            text.text = label;
        Button button = clone.GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        if (clicked != null) button.onClick.AddListener(clicked);
        button.interactable = true;
        return clone;
    }
}
