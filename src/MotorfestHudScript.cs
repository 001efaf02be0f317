/*
 * Runs a speedometer HUD and three driving assists for the player's current vehicle, with Tick
 * doing all the work. The first tick only loads settings, textures and menus. Later ticks process
 * the menus and inputs, and while the player sits in a vehicle other than a train or plane, they
 * run work at three throttled rates: vehicle and aspect checks every 100 ms, assist decisions
 * every 20 ms, and ini saving plus log flushing every 500 ms. Eased physics and drawing then run
 * every tick. UpdateAssists only sets targets and active flags; ApplySmoothPhysics eases toward
 * the targets, and the icon drawing reads the flags. Any exception sets _hasCrashed and stops all
 * further ticks.
 */
using System;
using System.Globalization;
using System.Drawing;
using System.Runtime.CompilerServices;
using GTA;
using GTA.UI;
using GTA.Native;
using GTA.Math;
using LemonUI;
using LemonUI.Menus;
using LemonUI.Elements;

namespace MotorfestSpeedometer
{
    public class MotorfestHudScript : Script
    {
        /// <summary>
        /// CallerMemberName fills caller with the calling method's name. A change from anything
        /// other than ToggleABS or LoadAllSettings is logged with the old and new state, and
        /// setting the current value again does nothing. The ESP and TCS setters below follow the
        /// same pattern.
        /// </summary>
        private void SetABSEnabled(bool value, [CallerMemberName] string caller = "")
        {
            if (_absEnabled != value)
            {
                if (caller != "ToggleABS" && caller != "LoadAllSettings")
                {
                    MFLog.Log("WARNING",
                        $"ABS state changed outside input handler.\n" +
                        $"Caller: {caller}\n" +
                        $"Previous State: {_absEnabled}\n" +
                        $"New State: {value}", "INFO");
                }
                _absEnabled = value;
            }
        }

        private void SetESPEnabled(bool value, [CallerMemberName] string caller = "")
        {
            if (_espEnabled != value)
            {
                if (caller != "ToggleESP" && caller != "LoadAllSettings")
                {
                    MFLog.Log("WARNING",
                        $"ESP state changed outside input handler.\n" +
                        $"Caller: {caller}\n" +
                        $"Previous State: {_espEnabled}\n" +
                        $"New State: {value}", "INFO");
                }
                _espEnabled = value;
            }
        }

        private void SetTCSEnabled(bool value, [CallerMemberName] string caller = "")
        {
            if (_tcsEnabled != value)
            {
                if (caller != "ToggleTCS" && caller != "LoadAllSettings")
                {
                    MFLog.Log("WARNING",
                        $"TCS state changed outside input handler.\n" +
                        $"Caller: {caller}\n" +
                        $"Previous State: {_tcsEnabled}\n" +
                        $"New State: {value}", "INFO");
                }
                _tcsEnabled = value;
            }
        }

        private static float ClampF(float val, float min, float max) => Math.Max(min, Math.Min(max, val));
        /// <summary>
        /// Guards against NaN and infinity from game readings before they reach the smoothing
        /// state, where one bad value would otherwise stay in every later result.
        /// </summary>
        private static bool IsValid(float val) => !float.IsNaN(val) && !float.IsInfinity(val);

        private readonly ObjectPool pool = new ObjectPool();
        private readonly InputManager inputManager = new InputManager();
        private readonly NativeMenu mainMenu = new NativeMenu("Motorfest HUD", "Settings");
        private readonly NativeMenu layoutMenu = new NativeMenu("Layout Editor", "Select Category");
        private readonly NativeMenu menuGlobal = new NativeMenu("Layout", "Global Settings");
        private readonly NativeMenu menuGauge = new NativeMenu("Layout", "Gauge & Halftone");
        private readonly NativeMenu menuNeedle = new NativeMenu("Layout", "Needle & Sweep");
        private readonly NativeMenu menuText = new NativeMenu("Layout", "Speed, Gear & Units");
        private readonly NativeMenu menuIcons = new NativeMenu("Layout", "Assist Icons");

        private readonly MotorfestLayout mfLayout = new MotorfestLayout();

        // ---------------------------------------------------------
        // DIRECT CORE ACTIVE STATES
        // ---------------------------------------------------------
        private float _aspectFix = 1.0f;
        /// <summary>
        /// With masterEnable off, each tick stops after menu handling, so the menu stays usable
        /// while the HUD and assists are off.
        /// </summary>
        private bool masterEnable = true;
        /// <summary>
        /// When false, the engine binding does nothing.
        /// </summary>
        private bool enableManualEngineControl = true;
        private bool useMph = false;
        private bool hideVanillaVehicleInfo = true;

        /// <summary>
        /// ThemeNames and ThemeTextures are parallel arrays: the menu shows ThemeNames, and
        /// bgThemeIndex picks the texture at the same position.
        /// </summary>
        private readonly string[] ThemeNames = { "Default Cyan", "Black Shadow", "Red Accent", "Yellow Accent", "Cyan", "Custom" };
        private readonly string[] ThemeTextures = { "mf_bg_main", "mf_bg_black", "mf_bg_red", "mf_bg_yellow", "mf_bg_cyan", "mf_bg_custom" };

        private ScaledTexture texBgCurrentTheme;
        private ScaledTexture texHalftone, texBgMain, texArrowPointer, texArcDot;
        private ScaledTexture texIconAbs, texIconAbsActive, texIconEsp, texIconEspActive, texIconTcs, texIconTcsActive;
        private ScaledTexture texUnitKmh, texUnitMph, texGearN, texGearR;
        /// <summary>
        /// Indexed by gear number 1 to 7; slot 0 is never loaded, because neutral and reverse have
        /// their own textures.
        /// </summary>
        private readonly ScaledTexture[] texGearsArray = new ScaledTexture[8];
        /// <summary>
        /// One texture per decimal digit, indexed 0 to 9.
        /// </summary>
        private readonly ScaledTexture[] texSpeedDigitsArray = new ScaledTexture[10];

        // ---------------------------------------------------------
        // SAFE DRIVING ASSISTS RUNTIME TRACKERS
        // ---------------------------------------------------------
        private bool globalCarControl = true;
        /// <summary>
        /// Index into the two-entry Mild/Sporty menu lists; 1 picks the lower TCS slip threshold
        /// and the stronger ABS assist in UpdateAssists.
        /// </summary>
        private int tcsMode = 1, absMode = 1;

        /// <summary>
        /// Per-assist switches, written only through the Set*Enabled methods so that changes from
        /// unexpected callers are logged.
        /// </summary>
        private bool _absEnabled = true;
        private bool _espEnabled = true;
        private bool _tcsEnabled = true;

        /// <summary>
        /// Game time of the last toggle. With -2000, gt - toggleTime is already 2000 at game time
        /// 0, so no icon flashes at startup.
        /// </summary>
        private int _absToggleTime = -2000;
        private int _espToggleTime = -2000;
        private int _tcsToggleTime = -2000;

        /// <summary>
        /// Direction of the last toggle, which picks the green or red flash tint and texture.
        /// </summary>
        private bool _absToggledOn = true;
        private bool _espToggledOn = true;
        private bool _tcsToggledOn = true;

        /// <summary>
        /// Each target is set by UpdateAssists at up to 50 Hz, and each current value eases toward
        /// it every tick in ApplySmoothPhysics. Torque 1.0 and zero brake assist or drag mean no
        /// intervention.
        /// </summary>
        private float _currentTorqueMult = 1.0f;
        private float _targetTorqueMult = 1.0f;
        private float _targetBrakeAssist = 0f;
        private float _currentBrakeAssist = 0f;
        private float _targetEspDrag = 0f;
        private float _currentEspDrag = 0f;

        /// <summary>
        /// _activePriority names the assist chosen in this update (ABS, ESP, TCS or NONE).
        /// Comparing it with _lastActiveAssist makes the log record only changes, not every update.
        /// </summary>
        private string _activePriority = "NONE";
        private string _activationReason = "Stable";
        private string _lastActiveAssist = "NONE";
        /// <summary>
        /// Read by the icon drawing to blink the active-state texture.
        /// </summary>
        private bool isAbsActiveThisFrame = false, isTcsActiveThisFrame = false, isEspActiveThisFrame = false;

        /// <summary>
        /// The vehicle being handled. A new reference resets the eased state in the 100 ms block,
        /// and leaving the vehicle restores its torque multiplier.
        /// </summary>
        private Vehicle lastVehicle = null;
        /// <summary>
        /// Game-time stamps for the 100 ms, 20 ms and 500 ms blocks in OnTick.
        /// </summary>
        private int _last10HzTime = 0;
        private int _last50HzTime = 0;
        private int _last500msTime = 0;
        /// <summary>
        /// engineToggled follows the vehicle's engine state every 100 ms, and ToggleEngine clears
        /// it at once when stopping, so the assists and HUD drop straight away.
        /// </summary>
        private bool engineToggled = true, isStarting = false;

        /// <summary>
        /// Eased RPM and displayed speed. RPM is reseeded on a vehicle change so the needle does
        /// not sweep from the previous vehicle's value.
        /// </summary>
        private float _rpmSmooth = 0.0f, _speedSmooth = 0.0f;
        /// <summary>
        /// Set by every menu change and toggle. The 500 ms block writes the ini and clears the
        /// flag, and OnAborted writes the ini if the flag is still set, so a burst of slider
        /// changes costs one save.
        /// </summary>
        private bool _pendingIniSave = false;
        private bool _hasCrashed = false;
        private bool _isInitialized = false;

        /// <summary>
        /// Only opens the log and hooks the events; loading waits for the first tick. A failure
        /// here sets _hasCrashed, so OnTick never does any work.
        /// </summary>
        public MotorfestHudScript()
        {
            try
            {
                MFLog.Init();
                Tick += OnTick;
                Aborted += OnAborted;
            }
            catch (Exception e)
            {
                _hasCrashed = true;
                MFLog.LogError("Constructor", e);
            }
        }

        /// <summary>
        /// Settings load first, because the theme texture reads bgThemeIndex and the menus are
        /// seeded from the loaded values. A failure sets _hasCrashed; OnTick still marks the script
        /// initialized, so no later tick retries.
        /// </summary>
        private void InitializeMod()
        {
            MFLog.Log("Startup", "Initializing assets and script parameters...", "INFO");
            try
            {
                LoadAllSettings();
                UpdateTextureDictionary();
                SetupMenus();
                MFLog.Log("Startup", "Motorfest Speedometer environment successfully loaded.", "INFO");
            }
            catch (Exception e)
            {
                _hasCrashed = true;
                MFLog.LogError("Init", e);
            }
        }

        /// <summary>
        /// Closing any menu, including a submenu, marks the settings for saving.
        /// </summary>
        private void SetupMenus()
        {
            pool.Add(mainMenu); pool.Add(layoutMenu); pool.Add(menuGlobal); pool.Add(menuGauge); pool.Add(menuNeedle); pool.Add(menuText); pool.Add(menuIcons);
            mainMenu.Closed += (s, e) => { _pendingIniSave = true; };
            layoutMenu.Closed += (s, e) => { _pendingIniSave = true; };
            menuGlobal.Closed += (s, e) => { _pendingIniSave = true; };
            menuGauge.Closed += (s, e) => { _pendingIniSave = true; };
            menuNeedle.Closed += (s, e) => { _pendingIniSave = true; };
            menuText.Closed += (s, e) => { _pendingIniSave = true; };
            menuIcons.Closed += (s, e) => { _pendingIniSave = true; };
            PopulateMenus();
        }

        /// <summary>
        /// Clearing every menu first lets the reload item call this again without duplicating
        /// items. Each item's handler writes its field and marks a save, and the theme list also
        /// reloads the theme texture at once.
        /// </summary>
        private void PopulateMenus()
        {
            mainMenu.Clear(); layoutMenu.Clear(); menuGlobal.Clear(); menuGauge.Clear(); menuNeedle.Clear(); menuText.Clear(); menuIcons.Clear();

            var themeItem = new NativeListItem<string>("Gauge Theme", ThemeNames) { SelectedIndex = mfLayout.bgThemeIndex };
            themeItem.ItemChanged += (s, e) => { mfLayout.bgThemeIndex = themeItem.SelectedIndex; LoadThemeTexture(); _pendingIniSave = true; };
            mainMenu.Add(themeItem);

            var masterCheck = new NativeCheckboxItem("Enable Mod", masterEnable);
            masterCheck.CheckboxChanged += (s, e) => { masterEnable = masterCheck.Checked; _pendingIniSave = true; };
            mainMenu.Add(masterCheck);

            var unitCheck = new NativeCheckboxItem("Speed Unit (MPH)", useMph);
            unitCheck.CheckboxChanged += (s, e) => { useMph = unitCheck.Checked; _pendingIniSave = true; };
            mainMenu.Add(unitCheck);

            var hideHudItem = new NativeCheckboxItem("Hide Vanilla HUD", hideVanillaVehicleInfo);
            hideHudItem.CheckboxChanged += (s, e) => { hideVanillaVehicleInfo = hideHudItem.Checked; _pendingIniSave = true; };
            mainMenu.Add(hideHudItem);

            var carControlCheck = new NativeCheckboxItem("Enable Driving Assists", globalCarControl);
            carControlCheck.CheckboxChanged += (s, e) => { globalCarControl = carControlCheck.Checked; _pendingIniSave = true; };
            mainMenu.Add(carControlCheck);

            var tcsModeItem = new NativeListItem<string>("TCS Mode", "Mild", "Sporty") { SelectedIndex = tcsMode };
            tcsModeItem.ItemChanged += (s, e) => { tcsMode = tcsModeItem.SelectedIndex; _pendingIniSave = true; };
            mainMenu.Add(tcsModeItem);

            var absModeItem = new NativeListItem<string>("ABS Mode", "Mild", "Sporty") { SelectedIndex = absMode };
            absModeItem.ItemChanged += (s, e) => { absMode = absModeItem.SelectedIndex; _pendingIniSave = true; };
            mainMenu.Add(absModeItem);

            mainMenu.AddSubMenu(layoutMenu);
            layoutMenu.AddSubMenu(menuGlobal); layoutMenu.AddSubMenu(menuGauge); layoutMenu.AddSubMenu(menuNeedle); layoutMenu.AddSubMenu(menuText); layoutMenu.AddSubMenu(menuIcons);

            BuildLayoutMenu();

            var reloadItem = new NativeItem("Reload Configuration", "Apply INI adjustments dynamically.");
            // Reads the ini again, reloads the textures and rebuilds the menus so every item shows
            // the reloaded values.
            reloadItem.Activated += (s, e) => { LoadAllSettings(); UpdateTextureDictionary(); PopulateMenus(); Notification.Show("~g~Motorfest Profile Reloaded."); };
            mainMenu.Add(reloadItem);
        }

        /// <summary>
        /// Sliders hold non-negative integers, so each field is encoded. Scale-like fields are
        /// stored times 100 (globalScale 1.0 is 100). Signed fields are shifted by half their
        /// range: hfRot -60 becomes 120 on a 0–360 slider and is shown as 120 + -180 = -60. arcStep
        /// is stored times 10. Each callback decodes the raw slider value back into its layout
        /// field.
        /// </summary>
        private void BuildLayoutMenu()
        {
            var L = mfLayout;
            AddSlider(menuGlobal, "Global Scale", 300, (int)(L.globalScale * 100), v => { L.globalScale = v / 100.0f; }, isFloatModifier: true);
            AddSlider(menuGlobal, "Offset X", 2000, (int)(L.globalOffsetX + 1000), v => { L.globalOffsetX = v - 1000; }, false, -1000);
            AddSlider(menuGlobal, "Offset Y", 2000, (int)(L.globalOffsetY + 1000), v => { L.globalOffsetY = v - 1000; }, false, -1000);
            AddSlider(menuGauge, "Gauge X", 1920, (int)L.gX, v => { L.gX = v; });
            AddSlider(menuGauge, "Gauge Y", 1080, (int)L.gY, v => { L.gY = v; });
            AddSlider(menuGauge, "Gauge Size", 1000, (int)L.gSize, v => { L.gSize = v; });
            AddOpacitySlider(menuGauge, "Gauge Opacity", L.gAlpha, v => { L.gAlpha = v; });
            AddSlider(menuGauge, "Halftone X", 1920, (int)L.hfX, v => { L.hfX = v; });
            AddSlider(menuGauge, "Halftone Y", 1080, (int)L.hfY, v => { L.hfY = v; });
            AddSlider(menuGauge, "Halftone Size", 1000, (int)L.hfSize, v => { L.hfSize = v; });
            AddSlider(menuGauge, "Halftone Rot", 360, (int)(L.hfRot + 180), v => { L.hfRot = v - 180; }, false, -180);
            AddOpacitySlider(menuGauge, "Halftone Opacity", L.hfAlpha, v => { L.hfAlpha = v; });
            AddSlider(menuNeedle, "Needle Pivot X", 1920, (int)L.nStartX, v => { L.nStartX = v; });
            AddSlider(menuNeedle, "Needle Pivot Y", 1080, (int)L.nStartY, v => { L.nStartY = v; });
            AddSlider(menuNeedle, "Needle Size", 1000, (int)L.nSize, v => { L.nSize = v; });
            AddOpacitySlider(menuNeedle, "Needle Opacity", L.nAlpha, v => { L.nAlpha = v; });
            AddSlider(menuNeedle, "Start Angle", 720, (int)(L.nStartAngle + 360), v => { L.nStartAngle = v - 360; }, false, -360);
            AddSlider(menuNeedle, "End Angle", 720, (int)(L.nEndAngle + 360), v => { L.nEndAngle = v - 360; }, false, -360);
            AddSlider(menuNeedle, "Texture Rotation", 720, (int)(L.nTextureRot + 360), v => { L.nTextureRot = v - 360; }, false, -360);
            AddSlider(menuNeedle, "Sweep Dot Size", 1000, (int)L.arcSize, v => { L.arcSize = v; });
            // Slider position 3 would give 0.3 degrees and is stored as 0.5 instead.
            AddSlider(menuNeedle, "Sweep Density (Step)", 100, (int)(L.arcStep * 10), v => { L.arcStep = Math.Max(0.5f, v / 10.0f); }, isFloatModifier: true, scale: 10.0f);
            AddSlider(menuNeedle, "Sweep Radius", 1000, (int)L.arcRadius, v => { L.arcRadius = v; });
            AddSlider(menuNeedle, "Sweep Offset X", 1000, (int)(L.arcOffsetX + 500), v => { L.arcOffsetX = v - 500; }, false, -500);
            AddSlider(menuNeedle, "Sweep Offset Y", 1000, (int)(L.arcOffsetY + 500), v => { L.arcOffsetY = v - 500; }, false, -500);
            AddOpacitySlider(menuNeedle, "Sweep Opacity", L.arcAlpha, v => { L.arcAlpha = v; });
            AddSlider(menuText, "Speed X", 1920, (int)L.tSpeedX, v => { L.tSpeedX = v; });
            AddSlider(menuText, "Speed Y", 1080, (int)L.tSpeedY, v => { L.tSpeedY = v; });
            AddSlider(menuText, "Speed Scale", 1000, (int)(L.tSpeedScale * 100), v => { L.tSpeedScale = v / 100.0f; }, isFloatModifier: true);
            AddSlider(menuText, "Speed Width Ratio", 150, (int)(L.digitWidthRatio * 100), v => { L.digitWidthRatio = v / 100.0f; }, isFloatModifier: true);
            AddSlider(menuText, "Speed Spacing", 100, (int)L.tSpeedSpacing, v => { L.tSpeedSpacing = v; });
            AddOpacitySlider(menuText, "Speed Opacity", L.speedAlpha, v => { L.speedAlpha = v; });
            AddSlider(menuText, "Unit X", 1920, (int)L.unitX, v => { L.unitX = v; });
            AddSlider(menuText, "Unit Y", 1080, (int)L.unitY, v => { L.unitY = v; });
            AddSlider(menuText, "Unit Scale", 1000, (int)(L.unitScale * 100), v => { L.unitScale = v / 100.0f; }, isFloatModifier: true);
            AddOpacitySlider(menuText, "Unit Opacity", L.unitAlpha, v => { L.unitAlpha = v; });
            AddSlider(menuText, "Gear X", 1920, (int)L.gearX, v => { L.gearX = v; });
            AddSlider(menuText, "Gear Y", 1080, (int)L.gearY, v => { L.gearY = v; });
            AddSlider(menuText, "Gear Size", 1000, (int)L.gearSize, v => { L.gearSize = v; });
            AddSlider(menuIcons, "Icons X", 1920, (int)L.indX, v => { L.indX = v; });
            AddSlider(menuIcons, "Icons Y", 1080, (int)L.indY, v => { L.indY = v; });
            AddSlider(menuIcons, "Icons Scale", 1000, (int)(L.indScale * 100), v => { L.indScale = v / 100.0f; }, isFloatModifier: true);
            AddSlider(menuIcons, "Icons Spacing", 200, (int)L.indSpacing, v => { L.indSpacing = v; });

        }

        /// <summary>
        /// With isFloatModifier the slider value is shown divided by scale; otherwise offset is added
        /// for display only, and the callback always gets the raw slider value.
        /// </summary>
        private void AddSlider(NativeMenu menu, string title, int max, int currentValue, Action<float> onValueChanged, bool isFloatModifier = false, int offset = 0, float scale = 100.0f)
        {
            // Label text: with isFloatModifier, 125 on scale 100 shows 1.25; otherwise 1250 with
            // offset -1000 shows 250.
            string ValText(int val) => isFloatModifier ? (val / scale).ToString("0.00", CultureInfo.InvariantCulture) : (val + offset).ToString();
            var item = new NativeSliderItem($"{title} [{ValText(currentValue)}]", max, currentValue);
            // Each change updates the label, passes the raw value to the callback, marks a save
            // and recomputes Px and Py, because the edited field may feed them.
            item.ValueChanged += (s, e) => {
                item.Title = $"{title} [{ValText(item.Value)}]";
                onValueChanged(item.Value);
                _pendingIniSave = true;
                mfLayout.UpdatePrecomputes();
            };
            // Activating the item opens the game's text box filled with the shown value; a comma
            // is accepted as the decimal mark.
            item.Activated += (s, e) => {
                string entry = Game.GetUserInput(WindowTitle.FMMC_KEY_TIP10, ValText(item.Value), 10);
                if (!string.IsNullOrEmpty(entry) && float.TryParse(entry.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                {
                    // The typed value is turned back into slider units and clamped to 0..max. With
                    // offset -1000, typing 250 gives 250 + 1000 = 1250; with scale 100, typing
                    // 1.234 gives 123.
                    item.Value = Math.Max(0, Math.Min(isFloatModifier ? (int)Math.Round(parsed * scale) : (int)Math.Round(parsed - offset), max));
                    item.Title = $"{title} [{ValText(item.Value)}]";
                    onValueChanged(item.Value);
                    _pendingIniSave = true;
                    mfLayout.UpdatePrecomputes();
                }
            };
            menu.Add(item);
        }

        private void AddOpacitySlider(NativeMenu menu, string title, int currentAlpha, Action<int> onValueChanged)
        {
            // Alpha 0–255 is shown as a truncated percentage: 180 gives (180 / 255) × 100 = 70.6,
            // shown as 70.
            var item = new NativeSliderItem($"{title} [{(int)((currentAlpha / 255.0f) * 100)}%]", 100, (int)((currentAlpha / 255.0f) * 100));
            // Last snapped value, used to tell the direction of each slider move.
            int shown = item.Value;
            item.ValueChanged += (s, e) => {
                // Snaps a slider movement to the next multiple of 10 in its direction, so 46 moved
                // up becomes 50 and 99 moved down becomes 90.
                int snapped = item.Value > shown ? (int)Math.Ceiling(item.Value / 10.0f) * 10 : (int)Math.Floor(item.Value / 10.0f) * 10;
                shown = snapped;
                item.Value = snapped;
                item.Title = $"{title} [{snapped}%]";
                // Converts back to alpha with truncation, so 50% gives 127.
                onValueChanged((int)((snapped / 100.0f) * 255.0f));
                _pendingIniSave = true;
                mfLayout.UpdatePrecomputes();
            };
            item.Activated += (s, e) => {
                string rawText = Game.GetUserInput(WindowTitle.FMMC_KEY_TIP10, item.Value.ToString(), 10);
                if (!string.IsNullOrEmpty(rawText) && int.TryParse(rawText, out int parsed))
                {
                    // Typed values are clamped to 0..100 and rounded to the nearest 10: 46 becomes
                    // 50, and 150 becomes 100.
                    int validated = (int)Math.Round((Math.Max(0, Math.Min(parsed, 100))) / 10.0f) * 10;
                    item.Value = validated;
                    item.Title = $"{title} [{validated}%]";
                    onValueChanged((int)((validated / 100.0f) * 255.0f));
                    _pendingIniSave = true;
                    mfLayout.UpdatePrecomputes();
                }
            };
            menu.Add(item);
        }

        /// <summary>
        /// Decides, at up to 50 Hz, which single assist intervenes and how strongly, and writes
        /// only targets and active flags for ApplySmoothPhysics and the icons. Speeds are in metres
        /// per second except currentSpeedKmh; pedal values are the game's normalised control
        /// readings.
        /// </summary>
        private void UpdateAssists(Vehicle veh, int gameTime)
        {
            // With assists off or the engine stopped, the targets fall back to no intervention and
            // all active flags clear.
            if (!globalCarControl || !engineToggled) { _targetTorqueMult = 1.0f; _targetBrakeAssist = 0f; _targetEspDrag = 0f; isTcsActiveThisFrame = false; isAbsActiveThisFrame = false; isEspActiveThisFrame = false; return; }

            var vel = veh.Velocity;
            // Forward speed is unsigned, so reversing counts the same as driving forward; lateral
            // speed keeps its sign.
            float forwardSpeed = Math.Abs(Vector3.Dot(vel, veh.ForwardVector));
            float lateralSpeed = Vector3.Dot(vel, veh.RightVector);
            float currentSpeedKmh = veh.Speed * 3.6f;
            if (!IsValid(currentSpeedKmh)) currentSpeedKmh = 0f;
            float throttlePos = Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 71);
            float brakePos = Math.Max(Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 72), Game.IsControlPressed(GTA.Control.VehicleHandbrake) ? 1.0f : 0.0f);
            // Slip angle in degrees between heading and travel. The divisor is at least 1 m/s, so
            // crawling speeds cannot inflate it. Example: 2 m/s sideways at 10 m/s forward gives
            // atan(0.2) ≈ 11.3 degrees.
            float slipAngle = (float)Math.Abs(Math.Atan2(Math.Abs(lateralSpeed), Math.Max(1.0f, forwardSpeed)) * (180.0f / Math.PI));
            if (!IsValid(slipAngle)) slipAngle = 0f;
            float yawRate = veh.RotationVelocity.Z;

            // Both pedals held below 3.5 m/s (12.6 km/h) counts as stopping and keeps all three
            // assists out.
            bool isStopping = throttlePos > 0.1f && brakePos > 0.1f && veh.Speed < 3.5f;
            float targetTorqueTcs = 1.0f; float targetTorqueEsp = 1.0f;
            // Reset on every update so that an assist which is no longer triggered releases.
            _targetBrakeAssist = 0f; _targetEspDrag = 0f;

            if (_tcsEnabled && throttlePos > 0.1f && !veh.IsInAir && !isStopping && currentSpeedKmh > 5f)
            {
                // Wheel speed beyond ground speed measures wheelspin. Example with threshold 1.5:
                // 3.5 m/s of slip gives 1 - (3.5 - 1.5) × 0.15 = 0.7 torque, and the 0.4 floor is
                // reached at 5.5 m/s.
                float rearSlip = Math.Abs(veh.WheelSpeed) - forwardSpeed;
                float threshold = (tcsMode == 1) ? 1.5f : 3.5f;
                if (rearSlip > threshold) { targetTorqueTcs = Math.Max(0.4f, 1.0f - (rearSlip - threshold) * 0.15f); }
            }

            if (_espEnabled && currentSpeedKmh > 40f && !veh.IsInAir && !isStopping)
            {
                // The expected yaw rate comes from forward speed and a game control reading;
                // instability adds the slip angle to six times the yaw error. Example with
                // threshold 12: instability 19.5 gives severity (19.5 - 12) / 15 = 0.5, so torque
                // is 1 - 0.5 × 0.35 = 0.825 and drag is 0.25. Severity caps at 1 from instability
                // 27.
                float expectedYawRate = forwardSpeed * Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 59) * -0.015f;
                float instability = slipAngle + Math.Abs(yawRate - expectedYawRate) * 6.0f;
                float spinThreshold = (absMode == 1) ? 12.0f : 8.0f;
                if (instability > spinThreshold) { float severity = Math.Min(1.0f, (instability - spinThreshold) / 15.0f); targetTorqueEsp = 1.0f - (severity * 0.35f); _targetEspDrag = severity * 0.5f; }
            }

            if (_absEnabled && brakePos > 0.1f && currentSpeedKmh > 10f && !veh.IsInAir && !isStopping)
            {
                // Assists when the wheels turn slower than 85% of ground speed or the brake is
                // past 70%. Strength scales with brake input: full brake gives 2.2 with absMode 1
                // and 1.2 otherwise.
                if (Math.Abs(veh.WheelSpeed) < forwardSpeed * 0.85f || brakePos > 0.7f) { _targetBrakeAssist = brakePos * (absMode == 1 ? 2.2f : 1.2f); }
            }

            // Only one assist acts per update, in the order ABS, ESP, TCS. ABS also cancels ESP
            // drag and restores full torque, and ESP replaces any TCS torque cut.
            _activationReason = "Stable"; _activePriority = "NONE";
            isAbsActiveThisFrame = false; isEspActiveThisFrame = false; isTcsActiveThisFrame = false;

            if (_targetBrakeAssist > 0f) { _activePriority = "ABS"; _activationReason = "Heavy Braking / Lock Prevention"; _targetTorqueMult = 1.0f; _targetEspDrag = 0f; isAbsActiveThisFrame = true; }
            else if (targetTorqueEsp < 1.0f || _targetEspDrag > 0f) { _activePriority = "ESP"; _activationReason = "Lateral Slip Instability"; _targetTorqueMult = targetTorqueEsp; isEspActiveThisFrame = true; }
            else if (targetTorqueTcs < 1.0f) { _activePriority = "TCS"; _activationReason = "Loss of Traction"; _targetTorqueMult = targetTorqueTcs; isTcsActiveThisFrame = true; }
            else { _targetTorqueMult = 1.0f; }

            // Logs only when the chosen assist changes, including the return to NONE.
            if (_activePriority != _lastActiveAssist)
            {
                if (_activePriority != "NONE")
                {
                    if (_activePriority == "ABS")
                    {
                        string modeStr = absMode == 1 ? "Sport" : "Mild";
                        MFLog.Log("Driving Assists", $"Engagement: ABS\nCondition: {_activationReason}\nVehicle Speed: {currentSpeedKmh:F1} KM/H\nBrake Input: {brakePos * 100f:F0}%\nABS Mode: {modeStr}", "INFO");
                    }
                    else
                    {
                        MFLog.Log("Driving Assists", $"Engagement: {_activePriority}\nCondition: {_activationReason}\nVelocity: {currentSpeedKmh:F1} KM/H", "INFO");
                    }
                }
                else { MFLog.Log("Driving Assists", "Dynamics Restored - Operational safety idling.", "INFO"); }
                _lastActiveAssist = _activePriority;
            }
        }

        /// <summary>
        /// Runs every tick, easing the current values toward the targets at frame-rate independent
        /// rates and applying them to the vehicle. Each step moves by rate × dt of the remaining
        /// gap, capped at the whole gap. At dt 0.016, a rate of 15 closes 24% per frame, and any
        /// frame of 1/15 s or longer jumps straight to the target.
        /// </summary>
        private void ApplySmoothPhysics(Vehicle veh, float dt)
        {
            if (!globalCarControl || !engineToggled) { _currentTorqueMult = 1.0f; veh.EngineTorqueMultiplier = 1.0f; return; }
            // Torque eases down at rate 15 and back up at rate 25.
            float responseSpeed = _targetTorqueMult < _currentTorqueMult ? 15.0f : 25.0f;
            _currentTorqueMult += (_targetTorqueMult - _currentTorqueMult) * Math.Min(1.0f, responseSpeed * dt);
            _currentBrakeAssist += (_targetBrakeAssist - _currentBrakeAssist) * Math.Min(1.0f, 8.0f * dt);
            _currentEspDrag += (_targetEspDrag - _currentEspDrag) * Math.Min(1.0f, 5.0f * dt);
            veh.EngineTorqueMultiplier = Math.Max(0.01f, _currentTorqueMult);
            var vel = veh.Velocity;
            // Velocity is only edited above about 0.32 m/s (0.1 squared), which also keeps
            // Normalized away from a near-zero vector.
            if (vel.LengthSquared() > 0.1f)
            {
                float lat = Vector3.Dot(vel, veh.RightVector);
                // ESP removes part of the sideways velocity: with 4 m/s lateral, drag 0.25 and dt
                // 0.016, that is 4 × 0.25 × 0.5 × 0.016 = 0.008 m/s this frame.
                if (_espEnabled && _currentEspDrag > 0.01f && Math.Abs(lat) > 1.0f) { vel -= veh.RightVector * (lat * _currentEspDrag * 0.5f * dt); }
                // ABS removes speed along the direction of travel. dampRatio ramps from 0 at rest
                // to 1 at 5 m/s, so above 5 m/s the extra deceleration in m/s² equals
                // _currentBrakeAssist.
                if (_absEnabled && _currentBrakeAssist > 0.01f) { float dampRatio = Math.Max(0f, Math.Min(1f, vel.Length() / 5.0f)); vel -= vel.Normalized * (_currentBrakeAssist * dampRatio * dt); }
                veh.Velocity = vel;
            }
        }

        /// <summary>
        /// Textures that failed to load are skipped. One ScaledTexture may be repositioned and
        /// drawn many times per frame, as the sweep dots are, so each draw sets every property
        /// first.
        /// </summary>
        private void DrawTex(ScaledTexture tex, float x, float y, float w, float h, float heading, Color color)
        {
            if (tex == null) return;
            tex.Position = new PointF(x, y); tex.Size = new SizeF(w, h); tex.Heading = heading; tex.Color = color;
            tex.Draw();
        }

        /// <summary>
        /// Eases RPM and displayed speed, turns RPM into a needle angle and draws the layers back
        /// to front. Every element uses the same mapping to the screen: gauge centre + (layout
        /// point - gauge centre) × globalScale + global offset, with widths multiplied by
        /// _aspectFix.
        /// </summary>
        private void RenderHUD(Vehicle veh, float dt)
        {
            var L = mfLayout;
            bool isEngineRunning = engineToggled && veh.IsEngineRunning;

            float rawRpm = veh.CurrentRPM; if (!IsValid(rawRpm)) rawRpm = 0f;
            // Target RPM is clamped to 0..1.5 and forced to 0 when the engine is off, so the
            // needle falls back to rest.
            float targetRpm = isEngineRunning ? ClampF(rawRpm, 0f, 1.5f) : 0f;
            _rpmSmooth += (targetRpm - _rpmSmooth) * Math.Min(1.0f, 12f * dt);
            if (!IsValid(_rpmSmooth)) _rpmSmooth = 0f;
            float safeRpm = Math.Max(0.0f, _rpmSmooth);

            float rawSpeed = veh.Speed; if (!IsValid(rawSpeed)) rawSpeed = 0f;
            float targetUiSpeed = isEngineRunning ? (useMph ? rawSpeed * 2.236936f : rawSpeed * 3.6f) : 0.0f;
            // Displayed speed moves 15% of the remaining gap per tick rather than per second.
            _speedSmooth += (targetUiSpeed - _speedSmooth) * 0.15f;
            if (!IsValid(_speedSmooth)) _speedSmooth = 0f;

            // Example with the defaults: RPM 0.5 and factor 0.72 give 0.5^0.72 ≈ 0.607, so the
            // angle is -60 + (180 - -60) × 0.607 ≈ 85.7 degrees.
            float outputRpmFactor = (float)Math.Pow(safeRpm, L.nLinearFactor);
            if (!IsValid(outputRpmFactor)) outputRpmFactor = 0f;

            float curRpmAng = L.nStartAngle + (L.nEndAngle - L.nStartAngle) * outputRpmFactor;
            Color activeNColor = (L.nColorChange && targetRpm >= 0.98f) ? Color.FromArgb(L.nAlpha, 255, 60, 60) : Color.FromArgb(L.nAlpha, 255, 255, 255);

            float Px = L.Px; float Py = L.Py;
            // Rotates the needle point (nStartX, nStartY) about (Px, Py) by the angle swept since
            // the start, so the needle texture travels around the pivot. Skipped when the start
            // and end angles are practically equal.
            if (Math.Abs(L.nEndAngle - L.nStartAngle) > 0.1f)
            {
                float angleDelta = (curRpmAng - L.nStartAngle) * (float)(Math.PI / 180.0);
                float dx = L.nStartX - L.Px; float dy = L.nStartY - L.Py;
                Px = L.Px + (dx * (float)Math.Cos(angleDelta) - dy * (float)Math.Sin(angleDelta));
                Py = L.Py + (dx * (float)Math.Sin(angleDelta) + dy * (float)Math.Cos(angleDelta));
            }

            float nh = L.nSize * L.globalScale;
            float nw = nh * _aspectFix;
            float sNx = L.gX + (Px - L.gX) * L.globalScale + L.globalOffsetX;
            float sNy = L.gY + (Py - L.gY) * L.globalScale + L.globalOffsetY;

            // 1. DRAW BACKGROUND
            RenderGauge(L);
            // 2. DRAW HALFTONE & ARC
            RenderHalftone(L, sNx, sNy, curRpmAng);
            RenderRpmArc(L, curRpmAng, dt, activeNColor);
            // 3. DRAW NEEDLE
            RenderNeedle(L, curRpmAng, activeNColor, sNx, sNy, nw, nh);
            // 4. DRAW GEARS
            RenderGears(L, veh, isEngineRunning, targetUiSpeed);
            // 5. DRAW SPEED DIGITS
            RenderSpeedDigits(L);
            // 6. DRAW UNITS
            RenderUnits(L);
            // 7. DRAW ASSIST ICONS
            RenderAssistIcons(L);
        }

        /// <summary>
        /// The background is centred on the gauge point and falls back to the base background when
        /// no theme texture is loaded.
        /// </summary>
        private void RenderGauge(MotorfestLayout L)
        {
            float sBg = L.gSize * L.globalScale;
            float sBgW = sBg * _aspectFix;
            float sBgX = L.gX + L.globalOffsetX - (sBgW / 2);
            float sBgY = L.gY + L.globalOffsetY - (sBg / 2);
            DrawTex(texBgCurrentTheme ?? texBgMain, sBgX, sBgY, sBgW, sBg, L.gRot, Color.FromArgb(L.gAlpha, 255, 255, 255));
        }

        /// <summary>
        /// The halftone's offset from the gauge centre is rotated by the current needle angle and
        /// attached to the needle's screen point, so it orbits with the needle. Its heading is the
        /// needle angle plus hfRot.
        /// </summary>
        private void RenderHalftone(MotorfestLayout L, float sNx, float sNy, float curRpmAng)
        {
            float sHf = L.hfSize * L.globalScale;
            float sHfW = sHf * _aspectFix;
            float rawDx = (L.hfX - L.gX) * L.globalScale;
            float rawDy = (L.hfY - L.gY) * L.globalScale;
            float rad = curRpmAng * (float)(Math.PI / 180.0);
            float cos = (float)Math.Cos(rad); float sin = (float)Math.Sin(rad);
            float rotDx = rawDx * cos - rawDy * sin; float rotDy = rawDx * sin + rawDy * cos;

            float targetHfX = sNx + rotDx - (sHfW / 2f);
            float targetHfY = sNy + rotDy - (sHf / 2f);
            DrawTex(texHalftone, targetHfX, targetHfY, sHfW, sHf, curRpmAng + L.hfRot, Color.FromArgb(L.hfAlpha, 255, 255, 255));
        }

        private void RenderRpmArc(MotorfestLayout L, float curRpmAng, float dt, Color activeNColor)
        {
            if (texArcDot == null) return;
            // Draws nothing until the needle has moved past the start angle in the sweep's
            // direction.
            if ((L.nStartAngle <= L.nEndAngle && curRpmAng <= L.nStartAngle) || (L.nStartAngle > L.nEndAngle && curRpmAng >= L.nStartAngle)) return;

            float arcD = L.arcSize * L.globalScale;
            float arcDW = arcD * _aspectFix;
            float arcDH = arcD;
            float sweepAngle = Math.Abs(curRpmAng - L.nStartAngle);
            // Dot spacing in degrees is at least 0.5, grows by half when a frame takes over 33 ms,
            // and is never less than a 150th of the sweep, which caps a full sweep at about 151
            // dots. Example: 240 degrees swept with step 3 draws 81 dots.
            float adaptiveStep = Math.Max(0.5f, L.arcStep);
            if (dt > 0.033f) adaptiveStep *= 1.5f;
            float dotStepLimit = Math.Max(adaptiveStep, sweepAngle / 150.0f);
            Color arcColor = Color.FromArgb(L.arcAlpha, activeNColor.R, activeNColor.G, activeNColor.B);

            // Top-left of a dot at the sweep pivot (Px + arcOffsetX, Py + arcOffsetY), scaled like
            // every other element and moved by half a dot so each dot is centred on its point.
            float pivotSX = L.gX + ((L.Px + L.arcOffsetX - L.gX) * L.globalScale) + L.globalOffsetX - (arcDW / 2f);
            float pivotSY = L.gY + ((L.Py + L.arcOffsetY - L.gY) * L.globalScale) + L.globalOffsetY - (arcDH / 2f);
            float sMovingRadius = L.arcRadius * L.globalScale;

            if (L.nStartAngle <= L.nEndAngle)
            {
                // Angles run clockwise from straight up: dot x grows with sin and y shrinks with
                // cos, and each dot is also turned to its own angle.
                for (float stepHeading = L.nStartAngle; stepHeading <= curRpmAng; stepHeading += dotStepLimit)
                {
                    float rad = stepHeading * (float)(Math.PI / 180.0);
                    float dx = pivotSX + (float)Math.Sin(rad) * sMovingRadius;
                    float dy = pivotSY - (float)Math.Cos(rad) * sMovingRadius;
                    DrawTex(texArcDot, dx, dy, arcDW, arcDH, stepHeading, arcColor);
                }
            }
            else
            {
                // The same walk for a sweep whose end angle is below its start.
                for (float stepHeading = L.nStartAngle; stepHeading >= curRpmAng; stepHeading -= dotStepLimit)
                {
                    float rad = stepHeading * (float)(Math.PI / 180.0);
                    float dx = pivotSX + (float)Math.Sin(rad) * sMovingRadius;
                    float dy = pivotSY - (float)Math.Cos(rad) * sMovingRadius;
                    DrawTex(texArcDot, dx, dy, arcDW, arcDH, stepHeading, arcColor);
                }
            }
        }

        private void RenderNeedle(MotorfestLayout L, float curRpmAng, Color activeNColor, float sNx, float sNy, 
            float nw, float nh)
        {
            // Centred on the rotated needle point; the texture heading adds nTextureRot to the
            // needle angle.
            DrawTex(texArrowPointer, sNx - (nw / 2f), sNy - (nh / 2f), nw, nh, curRpmAng + L.nTextureRot, activeNColor);
        }

        private void RenderGears(MotorfestLayout L, Vehicle veh, bool isEngineRunning, float targetUiSpeed)
        {
            float sGear = L.gearSize * L.globalScale;
            float sGearW = sGear * _aspectFix;
            float sGearX = L.gX + (L.gearX - L.gX) * L.globalScale + L.globalOffsetX - (sGearW / 2);
            float sGearY = L.gY + (L.gearY - L.gY) * L.globalScale + L.globalOffsetY - (sGear / 2);

            // Gear choice: engine off shows N; gear 0 shows R when moving faster than 0.1 m/s and
            // N otherwise; a forward gear shows N while the unsmoothed display speed is under 1,
            // and otherwise gear 1 to 7, with higher gears shown as 7.
            ScaledTexture currentGearTexture;
            if (!isEngineRunning) { currentGearTexture = texGearN; }
            else
            {
                if (veh.CurrentGear == 0) { currentGearTexture = veh.Speed > 0.1f ? texGearR : texGearN; }
                else
                {
                    if (targetUiSpeed < 1.0f) { currentGearTexture = texGearN; }
                    else { int targetGear = Math.Max(1, Math.Min(veh.CurrentGear, 7)); currentGearTexture = texGearsArray[targetGear]; }
                }
            }
            DrawTex(currentGearTexture, sGearX, sGearY, sGearW, sGear, 0f, Color.FromArgb(L.gearAlpha, 255, 255, 255));
        }

        private void RenderSpeedDigits(MotorfestLayout L)
        {
            // Shows three digits from the eased speed, zero-padded, so 42 draws 0, 4, 2. The
            // hundreds digit is taken modulo 10, so only the last three digits appear.
            int displaySpeed = Math.Max(0, (int)Math.Round(_speedSmooth));
            int hundreds = (displaySpeed / 100) % 10;
            int tens = (displaySpeed / 10) % 10;
            int units = displaySpeed % 10;

            float tsX = L.gX + (L.tSpeedX - L.gX) * L.globalScale + L.globalOffsetX;
            float tsY = L.gY + (L.tSpeedY - L.gY) * L.globalScale + L.globalOffsetY;

            // The base digit box is 45 by 65 before speed scale, width ratio, global scale and
            // aspect correction. The tens digit is centred on the speed point, with the other two
            // digits tSpeedSpacing to either side.
            float digitBaseW = 45.0f * L.tSpeedScale * L.digitWidthRatio;
            float digitBaseH = 65.0f * L.tSpeedScale;
            float digitW = digitBaseW * L.globalScale * _aspectFix;
            float digitH = digitBaseH * L.globalScale;
            float digitOffset = L.tSpeedSpacing * L.globalScale;
            float halfDigitW = digitW / 2;
            float halfDigitH = digitH / 2;
            Color sColSpd = Color.FromArgb(L.speedAlpha, 255, 255, 255);

            var texHundreds = texSpeedDigitsArray[hundreds];
            var texTens = texSpeedDigitsArray[tens];
            var texUnits = texSpeedDigitsArray[units];

            if (texHundreds != null) DrawTex(texHundreds, tsX - digitOffset - halfDigitW, tsY - halfDigitH, digitW, digitH, 0f, sColSpd);
            if (texTens != null) DrawTex(texTens, tsX - halfDigitW, tsY - halfDigitH, digitW, digitH, 0f, sColSpd);
            if (texUnits != null) DrawTex(texUnits, tsX + digitOffset - halfDigitW, tsY - halfDigitH, digitW, digitH, 0f, sColSpd);
        }

        private void RenderUnits(MotorfestLayout L)
        {
            // The unit label's base box is 60 by 30, centred on the unit point; the MPH setting
            // picks the texture.
            float unitBaseW = 60.0f * L.unitScale;
            float unitBaseH = 30.0f * L.unitScale;
            float unitW = unitBaseW * L.globalScale * _aspectFix;
            float unitH = unitBaseH * L.globalScale;
            float unitX = L.gX + (L.unitX - L.gX) * L.globalScale + L.globalOffsetX - (unitW / 2);
            float unitY = L.gY + (L.unitY - L.gY) * L.globalScale + L.globalOffsetY - (unitH / 2);
            DrawTex(useMph ? texUnitMph : texUnitKmh, unitX, unitY, unitW, unitH, 0f, Color.FromArgb(L.unitAlpha, 255, 255, 255));
        }

        private void RenderAssistIcons(MotorfestLayout L)
        {
            // Active icons blink with a 400 ms period, 200 ms on and 200 ms off.
            int gt = Game.GameTime;
            bool blinkOn = (gt % 400) < 200;

            Color GetIconColor(bool isEnabled, int toggleTime, bool toggledOn)
            {
                // For 2 s after a toggle, the icon is tinted green when switched on and red when
                // switched off. Afterwards, enabled icons draw white at full opacity and disabled
                // ones at a third of it, at least 10; for example, indAlpha 255 gives 85 when
                // disabled.
                if (gt - toggleTime < 2000) { return toggledOn ? Color.FromArgb(L.indAlpha, 150, 255, 150) : Color.FromArgb(L.indAlpha, 255, 150, 150); }
                return isEnabled ? Color.FromArgb(L.indAlpha, 255, 255, 255) : Color.FromArgb(Math.Max(10, L.indAlpha / 3), 255, 255, 255);
            }

            ScaledTexture GetIconTexture(ScaledTexture norm, ScaledTexture act, bool isEnabled, bool isActive, int toggleTime, bool toggledOn)
            {
                // During the flash, the texture shows the new state. Afterwards, the active
                // texture appears only on blink-on frames of an enabled assist that acted in the
                // last update.
                if (gt - toggleTime < 2000) { return toggledOn ? act : norm; }
                if (isEnabled && isActive && blinkOn) { return act; }
                return norm;
            }

            float iconBaseSize = 40.0f * L.indScale;
            float iconSize = iconBaseSize * L.globalScale;
            float iconSizeW = iconSize * _aspectFix;
            // Unlike the gauge parts, the icon point is used as the top-left corner, not the
            // centre.
            float iconX = L.gX + (L.indX - L.gX) * L.globalScale + L.globalOffsetX;
            float iconY = L.gY + (L.indY - L.gY) * L.globalScale + L.globalOffsetY;
            float iconOffset = L.indSpacing * L.globalScale;

            Color clrAbs = GetIconColor(_absEnabled, _absToggleTime, _absToggledOn);
            Color clrEsp = GetIconColor(_espEnabled, _espToggleTime, _espToggledOn);
            Color clrTcs = GetIconColor(_tcsEnabled, _tcsToggleTime, _tcsToggledOn);

            var texAbs = GetIconTexture(texIconAbs, texIconAbsActive, _absEnabled, isAbsActiveThisFrame, _absToggleTime, _absToggledOn);
            var texEsp = GetIconTexture(texIconEsp, texIconEspActive, _espEnabled, isEspActiveThisFrame, _espToggleTime, _espToggledOn);
            var texTcs = GetIconTexture(texIconTcs, texIconTcsActive, _tcsEnabled, isTcsActiveThisFrame, _tcsToggleTime, _tcsToggledOn);

            DrawTex(texAbs, iconX - iconOffset, iconY, iconSizeW, iconSize, 0f, clrAbs);
            DrawTex(texEsp, iconX, iconY, iconSizeW, iconSize, 0f, clrEsp);
            DrawTex(texTcs, iconX + iconOffset, iconY, iconSizeW, iconSize, 0f, clrTcs);
        }

        /// <summary>
        /// Returns null when loading throws, after logging a warning; DrawTex skips null textures.
        /// </summary>
        private ScaledTexture SafeLoadTex(string dict, string name)
        {
            try { var tex = new ScaledTexture(dict, name); MFLog.Log("Rendering", $"Texture asset confirmation: {name} validated within {dict}.", "INFO"); return tex; }
            catch (Exception e) { MFLog.Log("Warnings", $"Failed link to resource: {name} inside {dict}. Exception: {e.Message}", "WARN"); return null; }
        }

        /// <summary>
        /// texBgMain must load before LoadThemeTexture, which falls back to it.
        /// </summary>
        private void UpdateTextureDictionary()
        {
            string dictGauge = "MotorfestGauge"; string dictDigits = "MotorfestDigits";
            texHalftone = SafeLoadTex(dictGauge, "mf_halftone"); texBgMain = SafeLoadTex(dictGauge, "mf_bg_main");
            texArrowPointer = SafeLoadTex(dictGauge, "mf_arrow_ptr"); texArcDot = SafeLoadTex(dictGauge, "mf_arc_dot");
            LoadThemeTexture();
            texIconAbs = SafeLoadTex(dictGauge, "mf_icon_abs"); texIconAbsActive = SafeLoadTex(dictGauge, "mf_icon_abs_active");
            texIconEsp = SafeLoadTex(dictGauge, "mf_icon_esp"); texIconEspActive = SafeLoadTex(dictGauge, "mf_icon_esp_active");
            texIconTcs = SafeLoadTex(dictGauge, "mf_icon_tcs"); texIconTcsActive = SafeLoadTex(dictGauge, "mf_icon_tcs_active");
            texUnitKmh = SafeLoadTex(dictDigits, "mf_kmh"); texUnitMph = SafeLoadTex(dictDigits, "mf_mph");
            texGearN = SafeLoadTex(dictDigits, "mf_gear_n"); texGearR = SafeLoadTex(dictDigits, "mf_gear_r");
            for (int i = 1; i <= 7; i++) texGearsArray[i] = SafeLoadTex(dictDigits, $"mf_gear_{i}");
            for (int i = 0; i <= 9; i++) texSpeedDigitsArray[i] = SafeLoadTex(dictDigits, $"mf_speed_{i}");
        }

        private void LoadThemeTexture()
        {
            // Clamps the stored theme index to the array bounds: 9 becomes 5, and -1 becomes 0.
            int safeIdx = Math.Max(0, Math.Min(mfLayout.bgThemeIndex, ThemeTextures.Length - 1));
            texBgCurrentTheme = SafeLoadTex("MotorfestGauge", ThemeTextures[safeIdx]);
            if (texBgCurrentTheme == null) { texBgCurrentTheme = texBgMain; }
            MFLog.Log("Configuration", $"Theme profile adjusted to structural profile texture: {ThemeTextures[safeIdx]}", "INFO");
        }

        /// <summary>
        /// Reads the ini from the scripts folder unless a config is passed. The Set*Enabled calls
        /// come from this method, so their change warnings stay quiet, and mfLayout.Load recomputes
        /// Px and Py at the end.
        /// </summary>
        private void LoadAllSettings(ScriptSettings config = null)
        {
            if (config == null) config = ScriptSettings.Load(@"scripts\MotorfestSpeedometer.ini");
            inputManager.Load(config);
            masterEnable = config.GetValue<bool>("Global", "Enable", true);
            enableManualEngineControl = config.GetValue<bool>("Global", "ManualEngine", true);
            useMph = config.GetValue<bool>("Global", "UseMPH", false);
            hideVanillaVehicleInfo = config.GetValue<bool>("Visuals", "HideHUD", true);
            globalCarControl = config.GetValue<bool>("Assists", "Enable", true);
            tcsMode = config.GetValue<int>("Assists", "TCSMode", 1);
            absMode = config.GetValue<int>("Assists", "ABSMode", 1);
            SetABSEnabled(config.GetValue<bool>("Assists", "ABSEnabled", true));
            SetESPEnabled(config.GetValue<bool>("Assists", "ESPEnabled", true));
            SetTCSEnabled(config.GetValue<bool>("Assists", "TCSEnabled", true));
            mfLayout.Load(config);
            MFLog.Log("Configuration", "Config setup parsed and structured successfully.", "INFO");
        }

        /// <summary>
        /// Loads the file again and overwrites every key this script owns before saving, so keys it
        /// does not set keep their loaded values.
        /// </summary>
        private void SaveAllSettings()
        {
            ScriptSettings config = ScriptSettings.Load(@"scripts\MotorfestSpeedometer.ini");
            inputManager.Save(config);
            config.SetValue("Global", "Enable", masterEnable);
            config.SetValue("Global", "ManualEngine", enableManualEngineControl);
            config.SetValue("Global", "UseMPH", useMph);
            config.SetValue("Visuals", "HideHUD", hideVanillaVehicleInfo);
            config.SetValue("Assists", "Enable", globalCarControl);
            config.SetValue("Assists", "TCSMode", tcsMode);
            config.SetValue("Assists", "ABSMode", absMode);
            config.SetValue("Assists", "ABSEnabled", _absEnabled);
            config.SetValue("Assists", "ESPEnabled", _espEnabled);
            config.SetValue("Assists", "TCSEnabled", _tcsEnabled);
            mfLayout.Save(config);
            config.Save();
        }

        private void ToggleMenu()
        {
            // One key both opens the main menu and closes whatever menu is open.
            if (pool.AreAnyVisible) pool.HideAll();
            else mainMenu.Visible = true;
        }

        /// <summary>
        /// Records the time and direction for the icon flash and marks a save; the ESP and TCS
        /// toggles below work the same way.
        /// </summary>
        private void ToggleABS()
        {
            SetABSEnabled(!_absEnabled);
            _pendingIniSave = true;
            _absToggleTime = Game.GameTime;
            _absToggledOn = _absEnabled;
            MFLog.Log("INPUT", $"ABS Toggle Key Pressed\nABS Enabled = {_absEnabled}", "INFO");
        }

        private void ToggleESP()
        {
            SetESPEnabled(!_espEnabled);
            _pendingIniSave = true;
            _espToggleTime = Game.GameTime;
            _espToggledOn = _espEnabled;
            MFLog.Log("INPUT", $"ESP Toggle Key Pressed\nESP Enabled = {_espEnabled}", "INFO");
        }

        private void ToggleTCS()
        {
            SetTCSEnabled(!_tcsEnabled);
            _pendingIniSave = true;
            _tcsToggleTime = Game.GameTime;
            _tcsToggledOn = _tcsEnabled;
            MFLog.Log("INPUT", $"TCS Toggle Key Pressed\nTCS Enabled = {_tcsEnabled}", "INFO");
        }

        /// <summary>
        /// Needs manual engine control on and the current vehicle still existing. Starting leaves
        /// engineToggled false until the next 100 ms check sees the engine running; stopping clears
        /// it at once, so the assists and HUD drop immediately.
        /// </summary>
        private void ToggleEngine()
        {
            if (!enableManualEngineControl || lastVehicle == null || !lastVehicle.Exists()) return;
            isStarting = !engineToggled;
            if (isStarting) Function.Call(Hash.SET_VEHICLE_ENGINE_ON, lastVehicle, true, false, true);
            else { engineToggled = false; Function.Call(Hash.SET_VEHICLE_ENGINE_ON, lastVehicle, false, true, true); }
        }

        // =========================================================================
        // CORE SCRIPTING LOOP HOOK
        // =========================================================================
        public void OnTick(object sender, EventArgs e)
        {
            if (_hasCrashed) return;
            // The first tick only initializes, even if that fails; the rest of OnTick runs from
            // the second tick on.
            if (!_isInitialized) { InitializeMod(); _isInitialized = true; return; }

            try
            {
                int gt = Game.GameTime;
                float dt = Game.LastFrameTime;

                // Menus are processed and the menu key is polled before the vehicle check, so the
                // settings stay reachable on foot and with the mod disabled.
                if (pool.AreAnyVisible) pool.Process();
                if (inputManager.IsMenuJustPressed()) ToggleMenu();

                // On foot or with the mod off, the last vehicle's torque multiplier goes back to 1
                // and tracking stops.
                if (!masterEnable || Game.Player.Character == null || !Game.Player.Character.IsInVehicle())
                {
                    if (lastVehicle != null && lastVehicle.Exists()) lastVehicle.EngineTorqueMultiplier = 1.0f;
                    lastVehicle = null;
                    return;
                }

                if (inputManager.IsABSJustPressed()) ToggleABS();
                if (inputManager.IsESPJustPressed()) ToggleESP();
                if (inputManager.IsTCSJustPressed()) ToggleTCS();
                if (inputManager.IsEngineJustPressed()) ToggleEngine();

                Vehicle veh = Game.Player.Character.CurrentVehicle;
                // Trains and planes get no HUD or assists.
                if (veh.ClassType == VehicleClass.Trains || veh.ClassType == VehicleClass.Planes) { lastVehicle = null; return; }
                if (hideVanillaVehicleInfo) { Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, 6); Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, 7); Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, 9); }

                if (gt - _last10HzTime >= 100)
                {
                    _last10HzTime = gt;
                    // Width correction for non-16:9 screens: 1920×1080 gives 1.0, while 2560×1080
                    // (ratio 2.37) gives 0.75, narrowing every element.
                    _aspectFix = 1.7777778f / ((float)GTA.UI.Screen.Resolution.Width / GTA.UI.Screen.Resolution.Height);
                    // A different vehicle starts with no assist intervention and with RPM seeded
                    // from its current state.
                    if (veh != lastVehicle)
                    {
                        _currentTorqueMult = 1.0f; _targetTorqueMult = 1.0f; _targetBrakeAssist = 0f; _currentBrakeAssist = 0f; _targetEspDrag = 0f; _currentEspDrag = 0f;
                        lastVehicle = veh; isStarting = false;
                        _rpmSmooth = veh.IsEngineRunning ? veh.CurrentRPM : 0.0f;
                    }
                    engineToggled = veh.IsEngineRunning;
                }

                // Assist decisions run at most every 20 ms, while their eased effect is applied
                // every tick below.
                if (gt - _last50HzTime >= 20) { _last50HzTime = gt; UpdateAssists(veh, gt); }

                if (gt - _last500msTime >= 500)
                {
                    _last500msTime = gt;
                    // Saves at most every 500 ms and flushes the log on the same schedule.
                    if (_pendingIniSave) { SaveAllSettings(); _pendingIniSave = false; MFLog.Log("Configuration", "Local ini layout properties synchronized to disk.", "INFO"); }
                    MFLog.Flush();
                }

                ApplySmoothPhysics(veh, dt);
                RenderHUD(veh, dt);
            }
            catch (Exception ex) { _hasCrashed = true; MFLog.LogError("OnTick", ex); }
        }

        /// <summary>
        /// On script stop, writes any unsaved settings, resets the vehicle's torque multiplier to 1
        /// and closes the log.
        /// </summary>
        private void OnAborted(object sender, EventArgs e)
        {
            if (_pendingIniSave) SaveAllSettings();
            if (lastVehicle != null && lastVehicle.Exists()) lastVehicle.EngineTorqueMultiplier = 1.0f;
            MFLog.Close();
        }
    }
}
