// Stand-in for the game (Assembly-CSharp): the preferences manager and the player prefab placed at start, the "Main Menu" scene, holding only what the plug-in looks up to attach its menu button, a level scene's player, HUD, cheats and the level objects the plug-in looks up or the game's player acts on, and the chess board of "CreditsMuseum2".
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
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
        Object.DontDestroyOnLoad(new GameObject("PrefsManager").AddComponent<PrefsManager>());
        RegisterPlayerPrefab();
    }

    private static void RegisterPlayerPrefab()
    {
        GameObject player = new GameObject("Player");
        player.SetActive(false);
        Object.DontDestroyOnLoad(player);
        AddPlayerModel(player.transform);
        // Unity's public Addressables API has no Register method, so this call depends on the
        // Addressables type compiled alongside this code rather than on the library's catalog
        // loading.
        Addressables.Register("Assets/Prefabs/Player/Player.prefab", player);
    }

    // The player's model: an animator and a renderer with a mesh under PlayerAnimations.
    private static void AddPlayerModel(Transform player)
    {
        GameObject model = new GameObject("Model");
        model.transform.SetParent(player, false);
        model.AddComponent<PlayerAnimations>();
        model.AddComponent<Animator>();
        GameObject body = new GameObject("Body");
        body.transform.SetParent(model.transform, false);
        body.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh();
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        SceneHelper.CurrentScene = scene.name;
        if (scene.name == "Main Menu")
        {
            BuildMainMenu();
        }
        else if (scene.name.StartsWith("Level "))
        {
            BuildLevel();
        }
        else if (scene.name == "CreditsMuseum2")
        {
            BuildMuseum();
        }
    }

    private static void BuildMuseum()
    {
        ChessManager chess = new GameObject("ChessManager").AddComponent<ChessManager>();
        chess.colBounds = new Bounds(Vector3.zero, new Vector3(8f, 1f, 8f));
    }

    private static void BuildLevel()
    {
        GameObject player = new GameObject("Player");
        GameObject view = new GameObject("Main Camera");
        view.transform.SetParent(player.transform, false);
        view.tag = "MainCamera";
        CameraController controller = view.AddComponent<CameraController>();
        controller.cam = view.AddComponent<Camera>();
        NewMovement movement = player.AddComponent<NewMovement>();
        movement.cc = controller;
        movement.rb = player.AddComponent<Rigidbody>();
        movement.playerCollider = player.AddComponent<CapsuleCollider>();
        movement.hp = 100;
        AddPlayerModel(player.transform);
        RenderTexture target = new RenderTexture(1920, 1080, 24, RenderTextureFormat.ARGB32);
        target.Create();
        PostProcessV2_Handler post = new GameObject("PostProcessV2_Handler").AddComponent<PostProcessV2_Handler>();
        post.mainTex = target;
        post.mainCam = controller.cam;
        post.hudCam = BuildHud();
        new GameObject("CheatsManager").AddComponent<CheatsManager>();
        GameObject enemy = new GameObject("Filth");
        enemy.transform.position = new Vector3(0f, 0f, 10f);
        EnemyIdentifier identifier = enemy.AddComponent<EnemyIdentifier>();
        identifier.enemyType = EnemyType.Filth;
        identifier.health = 5f;
        GameObject door = new GameObject("Door");
        door.transform.position = new Vector3(0f, 0f, 15f);
        door.AddComponent<Door>().locks = new System.Collections.Generic.List<object>();
        new GameObject("CheckPoint").AddComponent<CheckPoint>().transform.position = new Vector3(0f, 0f, 5f);
        new GameObject("Item").AddComponent<ItemIdentifier>().transform.position = new Vector3(1f, 0f, 1f);
        FinalPit pit = new GameObject("FinalPit").AddComponent<FinalPit>();
        pit.transform.position = new Vector3(0f, -5f, 20f);
        BoxCollider fall = pit.gameObject.AddComponent<BoxCollider>();
        fall.isTrigger = true;
        fall.size = new Vector3(10f, 2f, 10f);
        HurtZone hazard = new GameObject("HurtZone").AddComponent<HurtZone>();
        hazard.affected = AffectedSubjects.PlayerOnly;
        hazard.setDamage = 200f;
        hazard.gameObject.AddComponent<BoxCollider>().isTrigger = true;
    }

    // The HUD: its camera, and the gun canvas holding the player's health bar (on its panel, over the slider and the text).
    private static Camera BuildHud()
    {
        GameObject hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
        Camera camera = new GameObject("HUD Camera").AddComponent<Camera>();
        camera.transform.SetParent(hud.transform, false);
        GameObject guns = NewRect("GunCanvas", hud.transform, Vector2.zero, new Vector2(1920f, 1080f));
        guns.AddComponent<Canvas>();
        hud.AddComponent<HudController>().gunCanvas = guns;
        GameObject panel = NewRect("StatsPanel", guns.transform, new Vector2(-700f, -400f), new Vector2(400f, 120f));
        panel.AddComponent<Image>();
        Slider slider = NewRect("Slider", panel.transform, Vector2.zero, new Vector2(400f, 40f)).AddComponent<Slider>();
        slider.direction = Slider.Direction.RightToLeft;
        GameObject text = NewRect("HP", panel.transform, Vector2.zero, new Vector2(100f, 40f));
        HealthBar health = panel.AddComponent<HealthBar>();
        health.hpSliders = new[] { slider };
        health.hpText = text.AddComponent<TextMeshProUGUI>();
        return camera;
    }

    private static void BuildMainMenu()
    {
        OptionsManager options = new GameObject("OptionsManager").AddComponent<OptionsManager>();
        options.mainMenu = true;
        // The menu frees the cursor that a level locked.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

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
