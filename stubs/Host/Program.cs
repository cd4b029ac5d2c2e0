// Example host: plays the plug-in loader's and the engine's part for Bloodlink.dll (stand-ins for both).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    private static readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static long frames;

    public static int Main()
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        StandInGame.Install();
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Bloodlink.dll"));
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
        {
            BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine("[Host] Loading [" + info.Name + " " + info.Version + "]");
            manager.AddComponent(type);
        }
        SceneManager.LoadScene("Main Menu");
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) Lines.Add(line);
            Lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (true)
        {
            Frame();
            if (Lines.IsCompleted) return 0;
            if (!Lines.TryTake(out string line)) continue;
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            string argument = parts.Length > 1 ? parts[1] : string.Empty;
            switch (parts[0])
            {
                case "key": EngineLoop.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), argument, true)); break;
                case "click": Click(argument); break;
                case "type": Type(argument); break;
                case "screen": Screen(); break;
                case "scene": SceneManager.LoadScene(argument); break;
                case "wait": Wait(float.Parse(argument, System.Globalization.CultureInfo.InvariantCulture)); break;
                case "game": GameActions.Run(argument); break;
                case "quit": return 0;
                case "": break;
                default: Console.WriteLine("[Host] Unknown command: " + line); break;
            }
        }
    }

    private static void Frame()
    {
        long due = frames * 1000 / EngineLoop.FrameRate;
        long wait = due - Clock.ElapsedMilliseconds;
        if (wait > 0) Thread.Sleep((int)wait);
        EngineLoop.RunFrame();
        frames++;
    }

    private static void Wait(float seconds)
    {
        long until = Clock.ElapsedMilliseconds + (long)(seconds * 1000f);
        while (Clock.ElapsedMilliseconds < until) Frame();
    }

    private static void Click(string text)
    {
        Selectable target = UnityEngine.Object.FindObjectsOfType<Selectable>().LastOrDefault(b => (b is Button || b is TMP_InputField) && b.isActiveAndEnabled && b.interactable && Labels(b.gameObject).Any(l => string.Equals(l.Replace("\n", " | ").Trim(), text, StringComparison.OrdinalIgnoreCase)));
        if (target is Button button) button.onClick.Invoke();
        else if (target != null) target.Select();
        else EngineLoop.ClickGui(text);
    }

    private static void Type(string text)
    {
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        TMP_InputField field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
        if (field != null) field.text += text;
        else EngineLoop.TypeText(text);
    }

    private static void Screen()
    {
        var shown = new List<string>();
        foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.isActiveAndEnabled && c.transform.parent == null))
            shown.AddRange(Labels(canvas.gameObject));
        shown.AddRange(EngineLoop.GuiText);
        Console.WriteLine("[Host] --- screen ---");
        foreach (string text in shown.Where(t => !string.IsNullOrWhiteSpace(t))) Console.WriteLine("[Host] " + text.Replace("\n", " | "));
        Console.WriteLine("[Host] --------------");
    }

    private static IEnumerable<string> Labels(GameObject root)
    {
        foreach (TMP_Text label in root.GetComponentsInChildren<TMP_Text>()) if (label.enabled) yield return label.text;
    }
}
