// Stand-in for the game executable (Valheim with BepInEx): sets the game folders, runs the
// BepInEx chainloader over BepInEx/plugins, loads the world file, and runs frames. Console lines
// go to the game's Console; lines starting with '!' go to the engine's input stand-in.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Game
{
    public sealed class GameHost : IDisposable
    {
        private readonly string m_root;
        private readonly string m_worldFile;
        private readonly bool m_headless;

        public GameHost(string root, string worldFile, bool headless)
        {
            m_root = root;
            m_worldFile = worldFile;
            m_headless = headless;
        }

        /// <summary>The main menu's first frame with the plug-ins loaded, then the world.</summary>
        public void Start()
        {
            Engine.Shutdown();
            Engine.Headless = m_headless;
            Paths.SetGamePaths(m_root, Environment.ProcessPath, Path.GetDirectoryName(typeof(ZNetScene).Assembly.Location));
            Chainloader.Start();
            Engine.Frame();
            WorldLoader.Load(m_worldFile, m_headless);
        }

        public void Frame()
        {
            Engine.Frame();
        }

        /// <summary>One typed line, then one frame. "!key K" presses a key for that frame,
        /// "!click text" clicks the next button or toggle drawn with that text, "!screen" prints
        /// what the GUI drew last; any other line is a console command.</summary>
        public void Type(string line)
        {
            line = line.Trim();
            if (line.StartsWith("!key ", StringComparison.Ordinal))
                Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), line.Substring(5).Trim(), true));
            else if (line.StartsWith("!click ", StringComparison.Ordinal))
                GUI.QueueClick(line.Substring(7).Trim());
            else if (line == "!screen")
                System.Console.WriteLine(GUI.Screen());
            else if (line.Length > 0 && global::Console.instance != null)
                global::Console.instance.TryRunCommand(line);
            Engine.Frame();
        }

        /// <summary>Frames until no coroutine is left or the game quits.</summary>
        public void RunUntilIdle()
        {
            while (Engine.HasCoroutines && !Engine.QuitRequested) Engine.Frame();
        }

        /// <summary>Quitting destroys every object, so each plug-in gets OnDestroy.</summary>
        public void Dispose()
        {
            Engine.Shutdown();
        }
    }
}
