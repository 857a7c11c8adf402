// Stand-in for BepInEx 5's plug-in surface: the [BepInPlugin] attribute, BaseUnityPlugin,
// PluginInfo and Paths. Only the members the plug-in and the game stand-in call.
using System;
using System.IO;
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
            // A version string that System.Version cannot parse throws here. BepInEx 5 tries it as
            // a semantic version and otherwise leaves Version null.
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }

        public string Name { get; }

        public System.Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>The game's folders. The game stand-in sets them once at start.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }

        public static string ExecutablePath { get; private set; }

        public static string ManagedPath { get; set; }

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Where BepInEx.dll itself lies.</summary>
        public static string BepInExAssemblyDirectory => Path.GetDirectoryName(typeof(Paths).Assembly.Location);

        public static void SetGamePaths(string gameRootPath, string executablePath, string managedPath)
        {
            GameRootPath = Path.GetFullPath(gameRootPath);
            ExecutablePath = executablePath;
            ManagedPath = managedPath;
        }
    }
}
