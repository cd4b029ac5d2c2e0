// Stand-in for the game (Assembly-CSharp): the "Main Menu" scene, holding only what the plug-in looks up to attach its menu button.
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class StandInGame
{
    private static bool installed;

    public static void Install()
    {
        if (installed)
        {
            return;
        }
        installed = true;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "Main Menu")
        {
            BuildMainMenu();
        }
    }

    private static void BuildMainMenu()
    {
        OptionsManager options = new GameObject("OptionsManager").AddComponent<OptionsManager>();
        options.mainMenu = true;

        GameObject canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        GameObject menu = NewRect("Main Menu (1)", canvas.transform, Vector2.zero, new Vector2(1280f, 720f));
        GameObject side = NewRect("LeftSide", menu.transform, new Vector2(-400f, 0f), new Vector2(400f, 720f));
        ObjectActivateInSequence sequence = side.AddComponent<ObjectActivateInSequence>();
        sequence.delay = 0.1f;
        sequence.objectsToActivate = new[]
        {
            NewButton("Continue", "PLAY", side.transform, 100f),
            NewButton("Credits", "MUSEUM", side.transform, 40f),
            NewButton("Options", "OPTIONS", side.transform, -20f),
            NewButton("Quit", "QUIT", side.transform, -80f)
        };
        canvas.AddComponent<MainMenuAgony>().mainMenu = menu;
    }

    private static GameObject NewButton(string name, string label, Transform parent, float y)
    {
        GameObject button = NewRect(name, parent, new Vector2(0f, y), new Vector2(350f, 50f));
        button.AddComponent<Image>();
        button.AddComponent<Button>().targetGraphic = button.GetComponent<Image>();
        button.AddComponent<HudOpenEffect>();
        GameObject text = NewRect("Text", button.transform, Vector2.zero, new Vector2(350f, 50f));
        TextMeshProUGUI tmp = text.AddComponent<TextMeshProUGUI>();
        tmp.text = label;
        tmp.fontSize = 32f;
        return button;
    }

    private static GameObject NewRect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        GameObject item = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)item.transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return item;
    }
}
