// Stand-in for BepInEx 5's chainloader: loads every DLL under BepInEx/plugins, records each
// [BepInPlugin] class in PluginInfos and adds it as a component of one manager object, as
// BepInEx does inside the running game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start()
        {
            PluginInfos.Clear();
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
            ManualLogSource log = new ManualLogSource("BepInEx");
            Directory.CreateDirectory(Paths.PluginPath);
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    types = Load(path).GetTypes();
                }
                catch (Exception e)
                {
                    log.LogWarning("Skipping " + Path.GetFileName(path) + ": " + e.GetType().Name);
                    continue;
                }
                foreach (Type t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    PluginInfo info = new PluginInfo { Metadata = meta, Location = path };
                    PluginInfos[meta.GUID] = info;
                    log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(t);
                }
            }
            log.LogInfo($"Chainloader startup complete, {PluginInfos.Count} plugins loaded");
        }

        /// <summary>An assembly already in the process is used as it is, so a plug-in never
        /// exists twice.</summary>
        private static Assembly Load(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
        }
    }
}
