/*
 * Draws a Unity IMGUI heads-up display and a draggable configuration window for starting, watching
 * and cancelling dumps through DumpManager. Awake records the instance, keeps it across scene
 * loads and switches the component off when no graphics device exists. Update flips the visibility
 * flags on F8 and F9, and OnGUI builds the styles on first use and then draws the HUD, the window,
 * or neither. The public static option flags are shared state: the window's toggles write them
 * every frame, and the Start Dump button copies them into a new DumpOptions. The HUD is drawn only
 * while the window is closed.
 */
using System;
using UnityEngine;
using LorbeLia.Core.Commands;

namespace LorbeLia.Core.UI
{
    public class EyeUIManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so if a second component wakes it replaces the first as the instance.
        /// </summary>
        public static EyeUIManager Instance { get; private set; }
        
        private bool _showConfigWindow = false;
        private bool _showHud = true;
        /// <summary>
        /// GUI.Window returns the moved rectangle, and OnGUI stores it back here so a dragged
        /// position persists between frames.
        /// </summary>
        private Rect _windowRect = new Rect(20, 20, 470, 470);
        /// <summary>
        /// Shares the 20,20 origin with the window rectangle, so the two would overlap; OnGUI skips
        /// the HUD whenever the window is shown.
        /// </summary>
        private Rect _hudRect = new Rect(20, 20, 320, 110);
        
        private GUIStyle _windowStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _headerStyle;
        private GUIStyle _buttonStyle;
        private bool _stylesInitialized = false;

        // Dump options
        public static bool DumpAgentMLOptions = false;
        /// <summary>
        /// Being static, these flags keep their values across component instances and can be read
        /// or set by code outside this class.
        /// </summary>
        public static bool DumpApiOptions = true;
        public static bool DumpPrefabsOptions = true;
        public static bool DumpSceneOptions = true;
        public static bool DumpZDOOptions = true;
        public static bool DumpObjectDBOptions = true;
        public static bool DumpValuesOptions = true;
        public static bool DumpRegistryOptions = true;
        public static bool DumpCallGraphOptions = true;
        public static bool DumpModImpactOptions = true;
        // Huginn's Report options
        public static bool HuginnsReportEnabled = true;
        /// <summary>
        /// True selects the .jsonl output and false the .json output; the window shows this as a
        /// pair of toggles that act like radio buttons.
        /// </summary>
        public static bool HuginnsReportMLFormat = true;

        private void Awake()
        {
            Instance = this;
            // Keeps the HUD and its flags alive across scene changes.
            DontDestroyOnLoad(gameObject);

            // In a headless/server build there is no graphics device. Disable the
            // component so its Update/OnGUI stop being called; the dump commands still work.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                WeldevexLogger.Info("[Eye.UI] Headless (no graphics device): HUD and F8 window disabled. Use dump_eye or [Automation] AutoDumpOnWorldLoad.");
                // Setting enabled to false stops Update and OnGUI. Instance is already set, so the
                // static accessor still returns this disabled component.
                enabled = false;
                return;
            }

            WeldevexLogger.Info("[Eye.UI] UIManager initialized. Press F8 to toggle Config window, F9 to toggle HUD.");
        }

        private void Update()
        {
            // GetKeyDown is true only on the frame the key goes down, so holding F8 flips the
            // window once rather than every frame.
            if (UnityEngine.Input.GetKeyDown(KeyCode.F8))
            {
                _showConfigWindow = !_showConfigWindow;
            }

            if (UnityEngine.Input.GetKeyDown(KeyCode.F9))
            {
                _showHud = !_showHud;
            }
        }

        /// <summary>
        /// Runs at the start of every OnGUI call. GUI.skin may only be read during OnGUI, so the
        /// styles are built lazily from there, and the flag makes every later call return at once.
        /// </summary>
        private void InitializeStyles()
        {
            if (_stylesInitialized) return;

            // Create custom gold/black textures
            Texture2D bgTexture = new Texture2D(1, 1);
            // A 1x1 texture is stretched across the whole background; an alpha of 0.85 keeps it
            // slightly see-through.
            bgTexture.SetPixel(0, 0, new Color(0.0f, 0.0f, 0.0f, 0.85f));
            // Apply uploads the changed pixel; without it the SetPixel change would not be drawn.
            bgTexture.Apply();

            Texture2D btnTexture = new Texture2D(1, 1);
            btnTexture.SetPixel(0, 0, new Color(0.2f, 0.2f, 0.2f, 0.9f));
            btnTexture.Apply();

            // Each style copies the matching skin style, so only the colours and font settings set
            // below differ from the default look.
            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = bgTexture;
            _windowStyle.normal.textColor = new Color(1.0f, 0.84f, 0.0f); // Gold
            _windowStyle.focused.textColor = new Color(1.0f, 0.84f, 0.0f);
            _windowStyle.onNormal.textColor = new Color(1.0f, 0.84f, 0.0f);

            _labelStyle = new GUIStyle(GUI.skin.label);
            _labelStyle.normal.textColor = new Color(1.0f, 0.84f, 0.0f); // Gold

            _headerStyle = new GUIStyle(GUI.skin.label);
            _headerStyle.normal.textColor = new Color(1.0f, 0.84f, 0.0f); // Gold
            _headerStyle.fontStyle = FontStyle.Bold;
            _headerStyle.fontSize = 14;

            _buttonStyle = new GUIStyle(GUI.skin.button);
            _buttonStyle.normal.background = btnTexture;
            _buttonStyle.normal.textColor = new Color(1.0f, 0.84f, 0.0f); // Gold

            _stylesInitialized = true;
        }

        private void OnGUI()
        {
            InitializeStyles();

            if (_showHud && !_showConfigWindow)
            {
                DrawHUD();
            }

            if (_showConfigWindow)
            {
                // 9999 is this window's GUI id and must not clash with another GUI.Window id. The
                // returned rectangle is assigned back so dragging is kept.
                _windowRect = GUI.Window(9999, _windowRect, DrawConfigWindow, "TheEye 2.3.3 - Developer Console", _windowStyle);
            }
        }

        private void DrawHUD()
        {
            GUI.Box(_hudRect, "", _windowStyle);
            GUILayout.BeginArea(_hudRect);
            
            GUILayout.Label("TheEye HUD 2.3.3", _headerStyle);
            
            if (ZNetScene.instance != null)
            {
                // Shows 0 when the scene exists but ZDOMan does not yet.
                int objectCount = ZDOMan.instance != null ? ZDOMan.instance.m_objectsByID.Count : 0;
                GUILayout.Label($"Active ZDOs: {objectCount}", _labelStyle);
            }
            else
            {
                GUILayout.Label("Waiting for game...", _labelStyle);
            }

            if (DumpManager.IsRunning)
            {
                // F1 keeps one decimal and F0 rounds to a whole number, so an overall 42.37 shows
                // as "42.4%" and a phase at 66.6 as "67%".
                GUILayout.Label($"Total Progress: {DumpManager.OverallProgress:F1}%", _labelStyle);
                GUILayout.Label($"Phase: {DumpManager.CurrentPhase} ({DumpManager.ProgressPercentage:F0}%)", _labelStyle);
            }
            else
            {
                GUILayout.Label("Status: Idle", _labelStyle);
            }

            GUILayout.EndArea();
        }

        private void DrawConfigWindow(int windowID)
        {
            GUILayout.Label("Deep Dump Controls", _headerStyle);

            if (DumpManager.IsRunning)
            {
                GUILayout.Label($"Total Progress: {DumpManager.OverallProgress:F1}%", _labelStyle);
                GUILayout.Label($"Phase: {DumpManager.CurrentPhase} ({DumpManager.ProgressPercentage:F0}%)", _labelStyle);
                
                if (GUILayout.Button("Cancel Dump", _buttonStyle))
                {
                    DumpManager.Cancel();
                }
            }
            else
            {
                // GUILayout.Toggle returns the new state each frame, and assigning it back is what
                // changes the static flag.
                DumpAgentMLOptions = GUILayout.Toggle(DumpAgentMLOptions, "Also build the AI Agent ML bundle (.zip of .jsonl)");
                DumpApiOptions = GUILayout.Toggle(DumpApiOptions, "Dump API / Types (game assemblies, full member surface)");
                DumpPrefabsOptions = GUILayout.Toggle(DumpPrefabsOptions, "Dump Prefabs (component lists)");
                DumpSceneOptions = GUILayout.Toggle(DumpSceneOptions, "Dump Active Scene Objects");
                DumpZDOOptions = GUILayout.Toggle(DumpZDOOptions, "Dump ZDO State (with key/values)");
                DumpObjectDBOptions = GUILayout.Toggle(DumpObjectDBOptions, "Dump ObjectDB (Items & Recipes)");
                DumpValuesOptions = GUILayout.Toggle(DumpValuesOptions, "Dump Values (field contents)");
                DumpRegistryOptions = GUILayout.Toggle(DumpRegistryOptions, "Dump Registries (enums, spawns, env, events, pieces, commands, localization)");
                DumpCallGraphOptions = GUILayout.Toggle(DumpCallGraphOptions, "Dump Call Graph (IL call / field edges / RPC names)");
                DumpModImpactOptions = GUILayout.Toggle(DumpModImpactOptions, "Dump Mod Impact (every plugin's game references resolved against this build)");

                GUILayout.Space(10);
                GUILayout.Label("Huginn's Report (structural diff against a baseline)", _headerStyle);
                HuginnsReportEnabled = GUILayout.Toggle(HuginnsReportEnabled, "Run Huginn's Report after the dump");
                if (HuginnsReportEnabled)
                {
                    GUILayout.BeginHorizontal();
                    // Clicking the unselected toggle returns true and sets the format; the second
                    // line then reads the updated value. Clicking the already selected one returns
                    // false, so neither if runs and one format always stays chosen.
                    if (GUILayout.Toggle(!HuginnsReportMLFormat, "Human Readable (.json)")) HuginnsReportMLFormat = false;
                    if (GUILayout.Toggle(HuginnsReportMLFormat, "AI Agent Format (.jsonl)")) HuginnsReportMLFormat = true;
                    GUILayout.EndHorizontal();

                    // Guards against the config entry not being bound; null or empty text falls
                    // back to the "most recent earlier dump" message.
                    var configuredBaseline = WeldevexConfig.HuginnBaselineDir != null ? WeldevexConfig.HuginnBaselineDir.Value : "";
                    GUILayout.Label(string.IsNullOrEmpty(configuredBaseline)
                        ? "<color=#888888>Baseline: most recent earlier dump (set [Huginn] HuginnBaselineDir or use dump_eye baseline=<dir>)</color>"
                        : "<color=#888888>Baseline: " + configuredBaseline + "</color>",
                        _labelStyle);
                }

                GUILayout.Space(10);
                if (GUILayout.Button("Start Dump", _buttonStyle))
                {
                    // The flags are copied at click time into a fresh object, so toggling them
                    // later does not alter this options object.
                    var options = new DumpManager.DumpOptions
                    {
                        DumpAgentML = DumpAgentMLOptions,
                        DumpAPI = DumpApiOptions,
                        DumpPrefabs = DumpPrefabsOptions,
                        DumpScene = DumpSceneOptions,
                        DumpZDOs = DumpZDOOptions,
                        DumpObjectDB = DumpObjectDBOptions,
                        DumpValues = DumpValuesOptions,
                        DumpRegistry = DumpRegistryOptions,
                        DumpCallGraph = DumpCallGraphOptions,
                        DumpModImpact = DumpModImpactOptions,
                        ScanPluginDirs = null,
                        RunHuginnsReport = HuginnsReportEnabled,
                        HuginnsReportMLFormat = HuginnsReportMLFormat,
                        BaselineDir = null
                    };
                    // DefaultDumpRoot supplies the output folder for this dump.
                    DumpManager.Start(DumpManager.DefaultDumpRoot(), options);
                }
                
                // Drawn only while no dump is running, because this branch is the idle one.
                if (DumpManager.LastDumpRoot != null)
                {
                    GUILayout.Label($"<color=#888888>Last: {DumpManager.LastDumpRoot}</color>", _labelStyle);
                }
            }

            // A 10000-wide, 20-tall rectangle makes the whole top 20-pixel strip the drag handle
            // whatever the window width. It is called last so the controls above receive their
            // clicks first.
            GUI.DragWindow(new Rect(0, 0, 10000, 20));
        }
    }
}
