// Stand-in for the plug-in loader (BepInEx): the plug-in base class, its attribute and the loader's paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath => Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without the BepInPlugin attribute falls back here to its type name for the
            // log and config file, where BepInEx throws.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (metadata?.GUID ?? GetType().FullName) + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
