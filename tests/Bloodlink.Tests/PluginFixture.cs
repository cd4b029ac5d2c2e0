using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using ULTRAKILL.Bloodlink.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bloodlink.Tests
{
    /// <summary>
    /// Starts the plug-in once, as the example host does: loader config folder, a GameObject with the
    /// plug-in, the main menu scene. The stored primary colour is broken on purpose before the start.
    /// </summary>
    public sealed class PluginFixture
    {
        public static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, BloodlinkPlugin.PluginGuid + ".cfg");

        public PluginFixture()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, "[Appearance]\nPrimaryColor = not-a-colour\n");
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                StandInGame.Install();
                var manager = new GameObject("BepInEx_Manager");
                Plugin = manager.AddComponent<BloodlinkPlugin>();
                SceneManager.LoadScene("Main Menu");
                Frames(10);
            }
            finally
            {
                Console.SetOut(console);
            }
            StartupLog = log.ToString();
            ConfigAfterStart = File.ReadAllText(ConfigFile);
        }

        public string StartupLog { get; }
        public string ConfigAfterStart { get; }

        public BloodlinkPlugin Plugin { get; }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.RunFrame();
        }

        public void Press(KeyCode key)
        {
            EngineLoop.PressKey(key);
            Frames(2);
        }

        public bool Click(string text)
        {
            Selectable target = UnityEngine.Object.FindObjectsOfType<Selectable>().LastOrDefault(b => (b is Button || b is TMP_InputField) && b.isActiveAndEnabled && b.interactable && Labels(b.gameObject).Any(l => string.Equals(l.Trim(), text, StringComparison.OrdinalIgnoreCase)));
            if (target == null) return false;
            if (target is Button button) button.onClick.Invoke();
            else target.Select();
            Frames(2);
            return true;
        }

        public List<string> Screen()
        {
            var shown = new List<string>();
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.isActiveAndEnabled && c.transform.parent == null))
                shown.AddRange(Labels(canvas.gameObject));
            shown.AddRange(EngineLoop.GuiText);
            return shown;
        }

        private static IEnumerable<string> Labels(GameObject root)
        {
            foreach (TMP_Text label in root.GetComponentsInChildren<TMP_Text>()) if (label.enabled) yield return label.text;
        }
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
