// Stand-in for the game (Assembly-CSharp): options, preferences, game state, scene loading and the menus; plain members the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Train;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public class AudioMixerController : MonoSingleton<AudioMixerController>
{
    public AudioMixerGroup allGroup;
}

public class ControllerPointer : MonoBehaviour
{
    public UnityEvent OnPressed;
    public UnityEvent OnReleased;
    public object dragPoint;
    public bool dragging;
    public bool pointerDown;
    public bool scrollState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEvents()
    {
        if (pointerDown)
        {
            OnPressed.Invoke();
        }
    }
}

public class DefaultReferenceManager : MonoSingleton<DefaultReferenceManager>
{
    public GameObject enrageEffect;
    public GameObject parryableFlash;
    public GameObject unparryableFlash;
}

public enum GameDifficulty
{
    Harmless = 0,
    Lenient = 1,
    Standard = 2,
    Violent = 3,
    Brutal = 4,
}

public static class GameDifficultyExtensions
{
    public static string GetDifficultyName(GameDifficulty p0)
    {
        return p0.ToString().ToUpperInvariant();
    }
}

public static class GameProgressSaver
{
    public static int GetProgress(int p0)
    {
        return default;
    }
}

public class GameStateManager : MonoBehaviour
{
    public bool CameraLocked
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return default; }
        set { }
    }

    public bool CursorLocked
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return default; }
        set { }
    }

    public static GameStateManager Instance;

    public bool PlayerInputLocked
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return default; }
        set { }
    }

    public void EvaluateState()
    {
    }

    public bool IsStateActive(string p0)
    {
        return default;
    }

    public void PopState(string p0)
    {
    }
}

public class GamepadObjectSelector : MonoBehaviour
{
}

public static class GetMissionName
{
    public static string GetMissionNameOnly(int p0)
    {
        return default;
    }

    public static string GetMissionNumberOnly(int p0)
    {
        return default;
    }

    public static string GetSceneName(int p0)
    {
        return default;
    }
}

public static class LayerMaskDefaults
{
    public static LayerMask Get(LMD p0)
    {
        return default;
    }
}

public class LevelSelectPanel : MonoBehaviour
{
    public int levelNumber;
    public int levelNumberInLayer;
    public Sprite lockedSprite;
    public Sprite origSprite;
    public Sprite unlockedSprite;
}

public class MainMenuAgony : MonoBehaviour
{
    public GameObject mainMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}

public class MusicManager : MonoBehaviour
{
}

public class OnLevelStart : MonoSingleton<OnLevelStart>
{
    public void StartLevel(bool p0, bool p1)
    {
    }
}

public class OptionsManager : MonoSingleton<OptionsManager>
{
    public bool frozen;
    public bool mainMenu;
    public GameObject pauseMenu;
    public bool paused;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartCheckpoint()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartMission()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnPause()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(string levelname)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevelWithPosition(string levelname)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Input.GetKeyDown(KeyCode.Escape);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (paused)
        {
            Time.timeScale = 0f;
        }
    }
}

public class PlayOnAwakeTracker : MonoBehaviour
{
}

public class PrefsManager : MonoSingleton<PrefsManager>
{
    private FileStream prefsFile;

    private void Start()
    {
        Directory.CreateDirectory(PrefsPath);
        prefsFile = new FileStream(Path.Combine(PrefsPath, "Prefs.json"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public bool GetBoolLocal(string p0, bool p1)
    {
        return default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetInt(string key, int fallback)
    {
        return default;
    }

    public string PrefsPath
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Path.Combine(Directory.GetParent(Application.dataPath).FullName, "Preferences"); }
    }
}

public class PreviousMissionSaver : MonoSingleton<PreviousMissionSaver>
{
    public int previousMission;
}

public class SceneHelper : MonoSingleton<SceneHelper>
{
    public static string CurrentScene;
    public static string PendingScene;
    public GameObject loadingBlocker;

    public static void DismissBlockers()
    {
    }

    public bool IsSceneSpecial(string p0)
    {
        return default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Coroutine LoadSceneAsync(string sceneName, bool noBlocker)
    {
        UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(sceneName);
        return default;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Coroutine RestartSceneAsync()
    {
        return LoadSceneAsync(CurrentScene, false);
    }

    public static string SanitizeLevelPath(string p0)
    {
        return p0;
    }
}

public class StockMapInfo : MonoBehaviour
{
    public static StockMapInfo Instance;
    public string nextSceneName;
}

public static class UKShaderProperties
{
    public static string EmissiveColor;
    public static string EmissiveIntensity;
}

public class UnlockableFound : MonoBehaviour
{
}
