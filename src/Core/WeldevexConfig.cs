/*
 * Declares every setting of the mod as a static ConfigEntry and binds them all in one pass from
 * the BepInEx ConfigFile given to Bind. Bind must run before any other code reads or writes these
 * fields, because each one stays null until then. Each Bind call supplies a section, key, default
 * and description. A few numeric entries are checked right after binding, and corrected values are
 * written back through Value, so readers see the corrected number. All other entries are used as
 * stored, with no range check.
 */
using BepInEx.Configuration;

namespace LorbeLia.Core
{
    internal static class WeldevexConfig
    {
        public enum RamProfile
        {
            Rig_16GB,
            Rig_32GB,
            Rig_64GB_Plus
        }

        public static ConfigEntry<bool>       EnableMod;
        public static ConfigEntry<string>     PhysicsAuthorityMode;
        /// <summary>
        /// Megabytes; Bind keeps the value within 1 to 10240.
        /// </summary>
        public static ConfigEntry<int>        DumpMaxFileSizeMB;
        public static ConfigEntry<bool>       DeepDiagnostics;
        /// <summary>
        /// Not range-checked in Bind, so zero or a negative count is kept as entered.
        /// </summary>
        public static ConfigEntry<int>        BurstObjectsPerFrame;
        public static ConfigEntry<RamProfile> SystemMemoryProfile;
        /// <summary>
        /// Bind clamps the value to 1 through 16.
        /// </summary>
        public static ConfigEntry<int>       DifferThreadCount;
        /// <summary>
        /// Stored as one comma-separated string; Bind does not split or validate it.
        /// </summary>
        public static ConfigEntry<string>     ApiAssemblyFilter;
        public static ConfigEntry<bool>       ZdoIncludeData;
        public static ConfigEntry<bool>       ForceGlobalActiveArea;
        /// <summary>
        /// Also set to false at run time by the dump_eye noloc option.
        /// </summary>
        public static ConfigEntry<bool>       DumpLocalization;
        public static ConfigEntry<string>     HuginnBaselineDir;
        /// <summary>
        /// Bind enforces a minimum of 1; there is no upper limit.
        /// </summary>
        public static ConfigEntry<int>        HuginnMaxDeltasPerRecord;
        public static ConfigEntry<bool>       AutoDumpOnWorldLoad;
        /// <summary>
        /// Seconds; this value is not range-checked.
        /// </summary>
        public static ConfigEntry<float>      AutoDumpDelaySeconds;
        public static ConfigEntry<bool>       AutoDumpQuit;
        public static ConfigEntry<bool>       ApiIlFingerprints;
        /// <summary>
        /// Separated by semicolons, unlike the comma-separated ApiAssemblyFilter.
        /// </summary>
        public static ConfigEntry<string>     ScanPluginDirs;
        public static ConfigEntry<bool>       HuginnMarkdownReport;

        /// <summary>
        /// Config.Bind returns an entry that holds the value already stored in the file for that
        /// section and key, so a user's values replace the defaults written here.
        /// </summary>
        public static void Bind(ConfigFile Config)
        {
            EnableMod = Config.Bind(
                "Core",
                "EnableMod",
                true,
                "Turns the mod on or off. Leave this on unless you're troubleshooting."
            );

            PhysicsAuthorityMode = Config.Bind(
                "Core",
                "PhysicsAuthorityMode",
                "server",
                "Who controls physics: the server or the client. If you don't know, leave it alone."
            );

            DumpMaxFileSizeMB = Config.Bind(
                "Storage",
                "DumpMaxFileSizeMB",
                1024,       // Default is 1GB
                "Maximum file size for a single JSON dump file in MB before it splits. Default 1024 (1GB)."
            );

            // An out-of-range value is reset to the default rather than clamped: 0 and 20000 both
            // become 1024, while 10240 is kept.
            if (DumpMaxFileSizeMB.Value <= 0 || DumpMaxFileSizeMB.Value > 10240)
            {
                DumpMaxFileSizeMB.Value = 1024;
            }

            DeepDiagnostics = Config.Bind(
                "Diagnostics",
                "DeepDiagnostics",
                false,
                "Extra logging and extra detail. Helps debugging. Slows things down."
            );

            BurstObjectsPerFrame = Config.Bind(
                "Performance",
                "BurstObjectsPerFrame",
                50,         // Default is 50
                "How many objects the Async Deep Scanner processes per frame. Lower this if the game stutters during a dump."
            );

            SystemMemoryProfile = Config.Bind(
                "Hardware",
                "SystemMemoryProfile",
                RamProfile.Rig_16GB,
                "Select your system RAM. Higher profiles drastically speed up processing but will consume more RAM. Default is 16GB (Safe Mode)."
            );

            DifferThreadCount = Config.Bind(
                "Hardware",
                "DifferThreadCount",
                4,
                "Number of CPU threads Huginn's Report uses for diffing. Clamped between 1 and 16."
            );
            // Unlike DumpMaxFileSizeMB, these values are clamped to the nearest bound: 0 becomes
            // 1, and 32 becomes 16.
            if (DifferThreadCount.Value < 1)  DifferThreadCount.Value = 1;
            if (DifferThreadCount.Value > 16) DifferThreadCount.Value = 16;

            ApiAssemblyFilter = Config.Bind(
                "API",
                "ApiAssemblyFilter",
                "assembly_*,gui_framework,Splatform",
                "Comma-separated assembly names the API and enum dumps cover. A trailing * is a prefix wildcard. " +
                "Use * alone to dump every loaded assembly (mscorlib, Unity, BepInEx...), which is 10x the size and mostly noise."
            );

            ZdoIncludeData = Config.Bind(
                "ZDO",
                "ZdoIncludeData",
                true,
                "Write every key/value each ZDO carries (health, owner, inventory strings, ...) into ZDO_Dump.json, " +
                "with keys named via ZDOVars. Off = identity, prefab and position only."
            );

            ForceGlobalActiveArea = Config.Bind(
                "ZDO",
                "ForceGlobalActiveArea",
                false,
                "Patch ZNetScene so every ZDO in the world counts as inside the active area for the WHOLE session. " +
                "The ZDO dump reads ZDOMan directly and does not need this on a host; it makes the game instantiate " +
                "every object in the world and costs a lot of memory and frame time. Leave off unless you are hunting ghost objects."
            );

            DumpLocalization = Config.Bind(
                "Registry",
                "DumpLocalization",
                true,
                "Include the full localization table (every token -> text in the selected language) in " +
                "Registry_Dump.json. Roughly 10k records."
            );

            HuginnBaselineDir = Config.Bind(
                "Huginn",
                "HuginnBaselineDir",
                "",
                "Full path of the dump directory Huginn's Report compares against. Empty = the most recent earlier " +
                "dump under LorbeLia_Dumps. Override per run with: dump_eye baseline=<dir>"
            );

            HuginnMaxDeltasPerRecord = Config.Bind(
                "Huginn",
                "HuginnMaxDeltasPerRecord",
                200,
                "Maximum field-level deltas listed for one CHANGED record before the list is truncated."
            );
            // Only a lower bound applies: 0 or -5 becomes 1, and any large value is kept.
            if (HuginnMaxDeltasPerRecord.Value < 1) HuginnMaxDeltasPerRecord.Value = 1;

            AutoDumpOnWorldLoad = Config.Bind(
                "Automation",
                "AutoDumpOnWorldLoad",
                false,
                "Run the full dump automatically once the world is populated. Meant for dedicated servers, which have " +
                "no console to type dump_eye into. Fires once per process."
            );

            AutoDumpDelaySeconds = Config.Bind(
                "Automation",
                "AutoDumpDelaySeconds",
                20f,
                "Seconds to wait after the world is populated before the automatic dump starts, so late mod " +
                "registrations settle."
            );

            AutoDumpQuit = Config.Bind(
                "Automation",
                "AutoDumpQuit",
                false,
                "Quit the application when the automatic dump finishes. Combine with AutoDumpOnWorldLoad for a " +
                "one-shot headless baseline."
            );

            ApiIlFingerprints = Config.Bind(
                "API",
                "ApiIlFingerprints",
                true,
                "Add a MethodBodies table to every API_Dump.json type: a hash of each method's normalized IL. Lets " +
                "Huginn report BodyChanged for methods whose signature did not move, which is most of what a game " +
                "update is. Costs about 10 s."
            );

            ScanPluginDirs = Config.Bind(
                "ModImpact",
                "ScanPluginDirs",
                "",
                "Extra folders of plugin DLLs for ModImpact_Dump.json to scan statically (semicolon separated), in " +
                "addition to every plugin BepInEx loaded. Use it from a clean profile to check a whole mod-manager " +
                "profile against a new game build without loading the mods. Override per run with: dump_eye scan=<dir>"
            );

            HuginnMarkdownReport = Config.Bind(
                "Huginn",
                "HuginnMarkdownReport",
                true,
                "Also write Huginn_Report.md: a human-readable summary (breaking API changes, ripples, renames, new " +
                "content, mod impact) next to the JSON report."
            );

        }
    }
}
