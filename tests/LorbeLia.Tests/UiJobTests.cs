/*
 * These tests run the mod inside a GameFixture and drive it with typed console commands and "!key"
 * and "!click" strings, then check the rendered GUI text, the log and the dump files on disk. Each
 * test starts its own fixture in a using block, so it is disposed when the test ends, and some
 * tests pass config lines to Start. The dump-window test changes static options on EyeUIManager
 * through its clicks, so it puts them back in finally.
 */
using System.IO;
using System.Linq;
using LorbeLia.Core.Commands;
using LorbeLia.Core.UI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace LorbeLia.Tests
{
    /// <summary>The HUD, the dump window, headless mode, the auto dump and the global active area.</summary>
    public class UiJobTests
    {
        [Fact]
        public void Hud_shows_the_world_and_dump_progress_and_F9_hides_it()
        {
            using GameFixture game = GameFixture.Start();
            game.Frames(1);
            // This is an exact match, so any change to the HUD wording, version or idle ZDO count
            // fails the test.
            Assert.Equal("TheEye HUD 2.3.3\nActive ZDOs: 6\nStatus: Idle", GUI.Screen());
            game.Type("dump_eye");
            // The screen is read before RunUntilIdle, so these progress lines must be on screen
            // while the dump is still running.
            Assert.Contains("Total Progress: ", GUI.Screen());
            Assert.Contains("Phase: Standard: ", GUI.Screen());
            game.RunUntilIdle();
            // F9 toggles the HUD: the first press leaves the screen empty and the second brings
            // the HUD back.
            game.Type("!key F9");
            Assert.Equal("", GUI.Screen());
            game.Type("!key F9");
            Assert.StartsWith("TheEye HUD 2.3.3", GUI.Screen());
        }

        [Fact]
        public void Dump_window_starts_a_dump_of_the_ticked_parts_and_cancels_one()
        {
            using GameFixture game = GameFixture.Start();
            try
            {
                game.Type("!key F8");
                string screen = GUI.Screen();
                Assert.StartsWith("TheEye 2.3.3 - Developer Console", screen);
                Assert.Contains("[ ] Also build the AI Agent ML bundle (.zip of .jsonl)", screen);
                Assert.Contains("[x] AI Agent Format (.jsonl)", screen);
                Assert.Contains("[Start Dump]", screen);

                // The two parts start ticked, because finally resets them to true, so clicking
                // their labels unticks them before Start Dump is clicked.
                game.Type("!click Dump Call Graph (IL call / field edges / RPC names)", "!click Dump Values (field contents)", "!click Start Dump");
                game.RunUntilIdle();
                string[] files = Directory.GetFiles(DumpManager.LastDumpRoot, "*_Dump.json").Select(Path.GetFileName).ToArray();
                // Seven part files are left once the call graph and values parts are unticked.
                Assert.Equal(7, files.Length);
                Assert.DoesNotContain("CallGraph_Dump.json", files);
                Assert.DoesNotContain("Values_Dump.json", files);

                GameFixture.NextSecond();
                // Cancel is clicked in the same Type call right after Start, so the dump stops
                // early: the manifest has fewer than seven results and the last result is marked
                // cancelled.
                game.Type("!click Start Dump", "!click Cancel Dump");
                game.RunUntilIdle();
                JObject manifest = GameFixture.Manifest(DumpManager.LastDumpRoot);
                Assert.True((bool)manifest["Cancelled"]);
                Assert.True((bool)manifest["Results"].Last()["Cancelled"]);
                Assert.True(manifest["Results"].Count() < 7);
                game.Frames(1);
                Assert.Contains("Last: " + DumpManager.LastDumpRoot, GUI.Screen());
            }
            finally
            {
                // These statics outlive the fixture, so the clicks above would otherwise leave
                // both options off for later tests.
                EyeUIManager.DumpCallGraphOptions = true;
                EyeUIManager.DumpValuesOptions = true;
            }
        }

        [Fact]
        public void Headless_game_has_no_ui_but_dumps_as_a_server()
        {
            using GameFixture game = GameFixture.Start(true);
            Assert.Contains("[Eye.UI] Headless (no graphics device): HUD and F8 window disabled.", game.Log);
            game.Type("!key F8");
            Assert.Equal("", GUI.Screen());
            // The nodiff argument is passed with the dump command, and Dump returns the folder the
            // dump was written to.
            string dir = game.Dump("dump_eye nodiff");
            Assert.True((bool)GameFixture.Manifest(dir)["Game"]["Headless"]);
            Assert.True((bool)GameFixture.Manifest(dir)["Game"]["IsDedicated"]);
            Assert.Equal("server", (string)GameFixture.Records(dir, "ModImpact_Dump.json").Last()["Axis"]);
        }

        [Fact]
        public void Auto_dump_waits_for_the_world_dumps_once_and_quits()
        {
            using GameFixture game = GameFixture.Start(false, "Automation:AutoDumpOnWorldLoad = true", "Automation:AutoDumpDelaySeconds = 0",
                "Automation:AutoDumpQuit = true");
            game.RunUntilIdle();
            Assert.True(Engine.QuitRequested);
            string dumps = Path.Combine(game.Root, "BepInEx", "config", "LorbeLia_Dumps");
            // Assert.Single checks that exactly one dump folder exists, which shows the auto dump
            // ran only once before quitting.
            string dir = Assert.Single(Directory.GetDirectories(dumps));
            Assert.False((bool)GameFixture.Manifest(dir)["Cancelled"]);
            Assert.Contains("[Eye.Auto] World ready. Dumping in 0s.", game.Log);
            Assert.Contains("[Eye.Auto] AutoDumpQuit is ON. Quitting application.", game.Log);
        }

        [Fact]
        public void Global_active_area_instantiates_every_zdo()
        {
            using GameFixture game = GameFixture.Start(false, "ZDO:ForceGlobalActiveArea = true");
            Assert.Contains("ZNetScene Area Overrides applied to 2 overloads.", game.Log);
            string dir = game.Dump("dump_eye nodiff");
            // Only names ending in "(Clone)" are kept, and six are expected, the same number the
            // HUD test shows as Active ZDOs.
            string[] clones = GameFixture.Records(dir, "Scene_Dump.json").Select(o => (string)o["Name"]).Where(n => n.EndsWith("(Clone)")).ToArray();
            Assert.Equal(6, clones.Length);
            Assert.Contains("Beech1(Clone)", clones);
            Assert.Contains("Rock1(Clone)", clones);
        }
    }
}
