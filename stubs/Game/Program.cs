// Stand-in for the game executable: dotnet run --project stubs/Game -- [--root DIR] [--world FILE] [-nographics]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Game
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = AppContext.BaseDirectory;
            string world = Path.Combine(AppContext.BaseDirectory, "world.json");
            bool headless = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--world" && i + 1 < args.Length) world = args[++i];
                else if (args[i] == "-nographics") headless = true;
            }

            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };

            using (GameHost host = new GameHost(root, world, headless))
            {
                host.Start();
                reader.Start();
                Stopwatch clock = Stopwatch.StartNew();
                while (!Engine.QuitRequested)
                {
                    if (lines.TryTake(out string line)) host.Type(line);
                    else if (lines.IsCompleted) { host.RunUntilIdle(); break; }
                    else host.Frame();
                    // About 60 frames a second of real time.
                    int ahead = (int)(Engine.FrameCount * 1000L / 60 - clock.ElapsedMilliseconds);
                    if (ahead > 0) Thread.Sleep(ahead);
                }
            }
            return 0;
        }
    }
}
