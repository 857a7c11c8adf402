/*
 * Registers two in-game console commands and turns their arguments into calls on DumpManager.
 * dump_eye starts from DumpOptions.Everything, switches parts off or sets directories from its
 * options, and hands the result to DumpManager.Start. eye_status only reads DumpManager's progress
 * and last output folder. Initialize must run first, because every other method writes through the
 * logger it stores, and replies go to both the BepInEx log and the in-game console through Say.
 */
using System;
using System.IO;
using LorbeLia.Core.Commands;
using BepInEx.Logging;

namespace LorbeLia.Core
{
    internal static class EyeCommands
    {
        /// <summary>
        /// Set once by Initialize; Say and the error paths use it without checking for null.
        /// </summary>
        private static ManualLogSource _logger;

        public static void Initialize(ManualLogSource logger)
        {
            // A null logger throws here, before any command is registered.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            RegisterCommand("dump_eye",
                "Weldevex's Eye: full dump. Options: baseline=<dir> (Huginn baseline), scan=<plugin dir> (ModImpact), nodiff, noml, nozdo, noscene, noloc, noimpact",
                args => DumpEye(args));

            RegisterCommand("eye_status",
                "Weldevex's Eye: show dump progress and the last output folder",
                args => Status(args));

            _logger.LogInfo("[Eye/Commands] EyeCommands initialized.");
        }

        private static void RegisterCommand(string name, string description, Action<string[]> handler)
        {
            try
            {
                // The new ConsoleCommand is not stored here; its callback passes the raw argument
                // array straight to the handler.
                new Terminal.ConsoleCommand(
                    name,
                    description,
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        handler(args.Args);
                        return;
                    },
                    false, false, false, false, false, false, null, false, false, false
                );

                _logger.LogInfo($"[Eye/Commands] Registered command: {name}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"[Eye/Commands] Failed to register command '{name}': {ex}");
            }
        }

        private static void Say(string text)
        {
            // Each output is attempted on its own, so a logging failure does not block the console
            // line, and a null Console.instance simply skips printing.
            try { _logger.LogInfo("[Eye/Commands] " + text); } catch { }
            try { Console.instance?.Print("[Eye] " + text); } catch { }
        }

        private static void DumpEye(string[] args)
        {
            try
            {
                // Only one dump may run at a time; a second dump_eye only reports the running
                // phase and the overall percentage.
                if (DumpManager.IsRunning)
                {
                    Say($"A dump is already running ({DumpManager.CurrentPhase}, {DumpManager.OverallProgress:F0}%).");
                    return;
                }

                // Options begin with every part enabled; the flags below can only switch parts off
                // or fill in directories.
                var options = DumpManager.DumpOptions.Everything();

                // Positional: everything after the command word is an option.
                for (int i = 1; i < args.Length; i++)
                {
                    string raw = args[i];
                    if (string.IsNullOrEmpty(raw)) continue;
                    // Only the key is lowercased; directory values are cut from raw, so their case
                    // is kept and surrounding quotes are trimmed. For example, BASELINE="Dumps"
                    // still matches and sets Dumps.
                    string key = raw.ToLowerInvariant();

                    if (key.StartsWith("baseline="))
                    {
                        options.BaselineDir = raw.Substring("baseline=".Length).Trim('"');
                    }
                    else if (key == "nodiff")
                    {
                        options.RunHuginnsReport = false;
                    }
                    else if (key == "noml")
                    {
                        options.DumpAgentML = false;
                    }
                    else if (key == "nozdo")
                    {
                        options.DumpZDOs = false;
                    }
                    else if (key == "noscene")
                    {
                        options.DumpScene = false;
                    }
                    else if (key == "noloc")
                    {
                        // This writes the shared config entry rather than the per-run options, so
                        // localization stays off after this dump as well, until the entry is set
                        // again.
                        WeldevexConfig.DumpLocalization.Value = false;
                    }
                    else if (key == "noimpact")
                    {
                        options.DumpModImpact = false;
                    }
                    else if (key.StartsWith("scan="))
                    {
                        options.ScanPluginDirs = raw.Substring("scan=".Length).Trim('"');
                    } 
                    else
                    {
                        // Unknown options are reported and skipped, and the dump still starts.
                        Say($"Unknown option '{raw}' ignored. Options: baseline=<dir> scan=<dir> nodiff noml nozdo noscene noloc noimpact");
                    }
                }

                // A missing baseline directory only produces a warning; the path is still passed
                // on in the options.
                if (!string.IsNullOrEmpty(options.BaselineDir) &&
                    !Directory.Exists(options.BaselineDir))
                {
                    Say($"Baseline directory not found: {options.BaselineDir}. Huginn will fall back to config / most recent dump.");
                }

                string dumpRoot = DumpManager.DefaultDumpRoot();

                // The start message is printed before Start, so it appears even if Start throws;
                // that exception is then logged by the catch below.
                Say($"Dump started -> {dumpRoot}");
                DumpManager.Start(dumpRoot, options);
            }
            catch (Exception ex)
            {
                _logger.LogError($"[Eye/Commands] dump_eye failed: {ex}");
            }
        }

        private static void Status(string[] args)
        {
            if (DumpManager.IsRunning)
            {
                // Shows the current phase's percentage with no decimals next to the overall
                // percentage with one decimal, e.g. "(40%), overall 63.5%".
                Say($"Running: {DumpManager.CurrentPhase} ({DumpManager.ProgressPercentage:F0}%), overall {DumpManager.OverallProgress:F1}%");
            }
            else
            {
                // A null LastDumpRoot is treated as meaning that no dump has run in this session.
                Say(DumpManager.LastDumpRoot != null
                    ? $"Idle. Last dump: {DumpManager.LastDumpRoot}"
                    : "Idle. No dump this session.");
            }
        }
    }
}
