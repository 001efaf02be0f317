using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

namespace MotorfestSpeedometer.Tests
{
    /// <summary>
    /// One test for each job in PROJECT.md, through the script as the host runs it.
    /// </summary>
    public class JobTests : ScriptTest
    {
        /// <summary>
        /// Full-alpha red tint of an assist icon just after it is switched off; a later step shows
        /// the alpha falling to 85.
        /// </summary>
        private static readonly Color TintedOff = Color.FromArgb(255, 255, 150, 150);

        [Fact]
        public void Start_LogsStartupAndFirstTickLoadsIniTexturesAndMenus()
        {
            Start("[Global]\nUseMPH=True\n");
            Assert.StartsWith("========== Startup ==========", Log);
            Enter();
            // UseMPH=True from the given INI shows up as the mph unit texture.
            Assert.Contains("mf_mph", Names);
            Assert.Contains("mf_bg_main", Names);
            OpenMenu();
            Assert.Equal("Motorfest HUD - Settings", Host.Menu[0]);
        }

        [Fact]
        public void Hud_DrawsGaugeNeedleGearSpeedUnitIconsAndHidesVanillaHud()
        {
            Start();
            var car = Enter();
            // 20 m/s is 72 km/h, which is drawn as three digits with a leading zero: 0, 7, 2.
            car.Velocity = new Vector3(0, 20, 0); car.CurrentRPM = 0.6f; car.CurrentGear = 3;
            Tick(40);
            Assert.Equal(new[] { "mf_bg_main", "mf_halftone", "mf_arrow_ptr", "mf_gear_3", "mf_speed_0", "mf_speed_7", "mf_speed_2", "mf_kmh", "mf_icon_abs", "mf_icon_esp", "mf_icon_tcs" },
                Names.Where(n => n != "mf_arc_dot"));
            Assert.Contains("mf_arc_dot", Names);
            // Start angle -4 plus 0.6 of the 212 degree sweep.
            Assert.Equal(123.2f, Tex("mf_arrow_ptr").Heading, 1);
            // HiddenHud is a sorted set, so this order does not depend on the order of the hide
            // calls.
            Assert.Equal(new[] { 6, 7, 9 }, Host.HiddenHud);
        }

        [Fact]
        public void Assists_TcsEasesTorqueDownOnWheelspinLogsAndRestoresOnLeave()
        {
            Start();
            var car = Enter();
            // Wheel speed 15 against a body speed of 10 gives wheelspin; control normal 71 is set
            // to 1 for every frame.
            car.Velocity = new Vector3(0, 10, 0); car.WheelSpeed = 15; Host.ControlNormals[71] = 1f;
            Tick(2);
            // Torque after two frames, kept to show that the cut is eased in over frames and not
            // applied at once.
            float early = car.EngineTorqueMultiplier;
            Tick(40);
            // 5 m/s slip, 3.5 past the Sporty threshold: 1 - 3.5 x 0.15.
            Assert.InRange(car.EngineTorqueMultiplier, 0.47f, 0.48f);
            Assert.True(early > car.EngineTorqueMultiplier + 0.1f);
            Assert.Contains("Engagement: TCS", Log);
            // Leaving the car by clearing CurrentVehicle; the next frame must put the multiplier
            // back to 1.
            Host.Player.Character.CurrentVehicle = null;
            Tick();
            Assert.Equal(1f, car.EngineTorqueMultiplier);
        }

        [Fact]
        public void Toggles_KeyOrPadSwitchesAssistTintsIconAndSaves()
        {
            Start();
            Enter();
            Key(Keys.NumPad1);
            Assert.Equal(TintedOff, Tex("mf_icon_abs").Color);
            // 130 frames of 16 ms is 2080 ms, long enough for the icon to fade and for the
            // settings to be written.
            Tick(130);
            Assert.Equal(85, Tex("mf_icon_abs").Color.A);
            Assert.Contains("ABSEnabled=False", Ini);
            // With the default bindings ScriptPadRight switches ESP.
            Press(GTA.Control.ScriptPadRight);
            Assert.Equal(TintedOff, Tex("mf_icon_esp").Color);
        }

        [Fact]
        public void Engine_ZStopsEngineNeedleFallsSpeedZeroGearNAssistsStandDownThenStarts()
        {
            Start();
            var car = Enter();
            // Speed, slip and normal are set as in the TCS test, so TCS is cutting torque before
            // the engine is stopped.
            car.Velocity = new Vector3(0, 10, 0); car.CurrentRPM = 0.8f; car.CurrentGear = 2; car.WheelSpeed = 15; Host.ControlNormals[71] = 1f;
            Tick(20);
            Key(Keys.Z);
            Assert.False(car.IsEngineRunning);
            bool tcsShown = false;
            // Every one of the 60 frames is checked, not only the last, so the active TCS icon
            // never appears while the engine is off.
            for (int i = 0; i < 60; i++) { Tick(); tcsShown |= Names.Contains("mf_icon_tcs_active"); }
            Assert.False(tcsShown);
            Assert.Equal(1f, car.EngineTorqueMultiplier);
            // After 60 frames with the engine off, the needle is back at its start angle.
            Assert.Equal(-4f, Tex("mf_arrow_ptr").Heading, 0);
            // Gear N and three zero speed digits once the engine is off.
            Assert.Equal(new[] { "mf_gear_n", "mf_speed_0", "mf_speed_0", "mf_speed_0" }, Names.Where(n => n.StartsWith("mf_gear") || n.StartsWith("mf_speed")));
            Key(Keys.Z);
            Assert.True(car.IsEngineRunning);
        }

        [Fact]
        public void Menu_F11OpensSettingsThemeChangesGaugeAndF11Closes()
        {
            Start();
            Enter();
            OpenMenu();
            Assert.Equal(new[] { "Motorfest HUD - Settings", "> Gauge Theme < Default Cyan >", "  Enable Mod [x]", "  Speed Unit (MPH) [ ]", "  Hide Vanilla HUD [x]",
                "  Enable Driving Assists [x]", "  TCS Mode < Sporty >", "  ABS Mode < Sporty >", "  Layout Editor - Select Category >>>", "  Reload Configuration" }, Host.Menu);
            // The theme list is the selected first row, so one step right moves past Default Cyan
            // to a theme that draws mf_bg_black.
            Press(GTA.Control.FrontendRight);
            Assert.Contains("mf_bg_black", Names);
            Key(Keys.F11);
            Tick();
            // After F11, a later frame draws no menu lines.
            Assert.Empty(Host.Menu);
        }

        [Fact]
        public void LayoutEditor_SliderMoveChangesHudAtOnce()
        {
            Start();
            Enter();
            OpenMenu();
            Choose("Layout Editor");
            Choose("Global Settings");
            // One step right raises the slider from 120 to 121 of 300, which shows as Global Scale
            // 1.21.
            Press(GTA.Control.FrontendRight);
            Assert.Contains("> Global Scale [1.21] 121/300", Host.Menu);
            // The main background is 350 x 1.21 = 423.5 high in the same frame, with no reload.
            Assert.Equal(350 * 1.21f, Tex("mf_bg_main").Size.Height, 2);
        }

        [Fact]
        public void Settings_ChangeIsWrittenWithin500msAndReadBackOnRestart()
        {
            Start();
            Enter();
            OpenMenu();
            Choose("Speed Unit (MPH)");
            // 32 frames of 16 ms is 512 ms, just past the 500 ms write interval.
            Tick(32);
            Assert.Contains("UseMPH=True", Ini);
            Assert.Contains("[Motorfest]", Ini);
            Assert.Contains("MenuKey=F11", Ini);
            Assert.Contains("TCSButton=ScriptPadDown", Ini);
            // Starting again reads the INI just written, so MPH comes back without being given.
            Start();
            Enter();
            Assert.Contains("mf_mph", Names);
        }

        [Fact]
        public void KeyBindings_IniKeysAndButtonsReplaceTheDefaults()
        {
            Start("[Controls]\nABSKey=F5\n[Controller]\nESPButton=ScriptPadUp\n");
            Enter();
            Key(Keys.NumPad1);
            // Once ABSKey is set to F5, NumPad1 no longer switches ABS, so the icon stays untinted
            // white.
            Assert.Equal(Color.FromArgb(255, 255, 255, 255), Tex("mf_icon_abs").Color);
            Key(Keys.F5);
            Assert.Equal(TintedOff, Tex("mf_icon_abs").Color);
            Press(GTA.Control.ScriptPadUp);
            Assert.Equal(TintedOff, Tex("mf_icon_esp").Color);
        }

        [Fact]
        public void Log_LinesAreBufferedUnderSectionsAndAppendedEvery500ms()
        {
            Start();
            Enter();
            Key(Keys.NumPad1);
            // Log lines are buffered, so nothing has been written yet right after the key press.
            Assert.DoesNotContain("ABS Toggle Key Pressed", Log);
            Tick(32);
            Assert.Contains("========== INPUT ==========\n[", Log);
            Assert.Contains("ABS Toggle Key Pressed", Log);
        }

        [Fact]
        public void Abort_SavesPendingSettingsRestoresTorqueAndFlushesLog()
        {
            Start();
            var car = Enter();
            car.Velocity = new Vector3(0, 10, 0); car.WheelSpeed = 15; Host.ControlNormals[71] = 1f;
            Tick(10);
            Key(Keys.NumPad1);
            Assert.True(car.EngineTorqueMultiplier < 0.9f);
            // Abort comes a few frames after the toggle, while its setting and log line are still
            // pending.
            Host.Abort();
            Assert.Equal(1f, car.EngineTorqueMultiplier);
            Assert.Contains("ABSEnabled=False", Ini);
            Assert.Contains("ABS Toggle Key Pressed", Log);
        }
    }
}
