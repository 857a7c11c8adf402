using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Game;
using LorbeLia.Core.Commands;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorbeLia.Tests
{
    /// <summary>
    /// The game stand-in with the plug-in, started in-process through the host code on a temp game
    /// folder with the default world. Console and log output are captured.
    /// </summary>
    internal sealed class GameFixture : IDisposable
    {
        private readonly TextWriter m_console = System.Console.Out;
        private readonly StringWriter m_output = new StringWriter();
        private readonly GameHost m_host;

        private GameFixture(string root, bool headless)
        {
            Root = root;
            System.Console.SetOut(TextWriter.Synchronized(m_output));
            m_host = new GameHost(root, Path.Combine(AppContext.BaseDirectory, "world.json"), headless);
        }

        public string Root { get; }

        public string Output => m_output.ToString();

        public string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));

        public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "weldevex.theeye.cfg");

        /// <summary>Config lines "Section:Key = value" are written before the plug-in loads.</summary>
        public static GameFixture Start(bool headless = false, params string[] config)
        {
            string root = Path.Combine(Path.GetTempPath(), "lorbelia-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "LorbeLia.dll"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllLines(Path.Combine(root, "BepInEx", "config", "weldevex.theeye.cfg"),
                config.SelectMany(c => new[] { "[" + c.Substring(0, c.IndexOf(':')) + "]", c.Substring(c.IndexOf(':') + 1) }));
            // A new process has no last dump.
            typeof(DumpManager).GetProperty(nameof(DumpManager.LastDumpRoot)).SetValue(null, null);
            GameFixture game = new GameFixture(root, headless);
            game.m_host.Start();
            return game;
        }

        public void Type(params string[] lines)
        {
            foreach (string line in lines) m_host.Type(line);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) m_host.Frame();
        }

        public void RunUntilIdle()
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (Engine.HasCoroutines && !Engine.QuitRequested && clock.Elapsed.TotalSeconds < 120) m_host.Frame();
        }

        /// <summary>Types the line, runs until the dump is done, and returns its folder.</summary>
        public string Dump(string line = "dump_eye")
        {
            Type(line);
            RunUntilIdle();
            return DumpManager.LastDumpRoot;
        }

        public static JArray Records(string dir, string file)
        {
            return JArray.Parse(File.ReadAllText(Path.Combine(dir, file)));
        }

        public static JObject Manifest(string dir)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(dir, "Manifest.json")));
        }

        /// <summary>Dump folders are stamped to the second; a second dump waits for the next one.</summary>
        public static void NextSecond()
        {
            int second = DateTime.Now.Second;
            while (DateTime.Now.Second == second) Thread.Sleep(20);
        }

        /// <summary>The game quits: every object is destroyed, the plug-in's OnDestroy runs.</summary>
        public void Quit()
        {
            RunUntilIdle();
            m_host.Dispose();
        }

        public void Dispose()
        {
            Quit();
            System.Console.SetOut(m_console);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
