/*
 * Tests of MotorfestHudScript's observable behaviour, driven through the ScriptTest helpers. Each
 * test runs in its own temporary folder with a fresh Host. Start writes an optional ini and builds
 * the script, Enter seats the player in a vehicle, and Tick, Key and Press advance frames. The
 * assertions then read what the script left behind: drawn textures and their colours, menu lines,
 * notifications, and the ini and log files. The classes cover key and pad input, layout
 * persistence, assist priority, the menu, HUD drawing and error logging.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

namespace MotorfestSpeedometer.Tests
{
    public class InputManagerTests : ScriptTest
    {
        /// <summary>
        /// The ABS icon takes this red tint once ABS has been switched off; Plain is its untinted
        /// colour while still on.
        /// </summary>
        private static readonly Color TintedOff = Color.FromArgb(255, 255, 150, 150);
        private static readonly Color Plain = Color.FromArgb(255, 255, 255, 255);

        [Fact]
        public void HeldKeyFiresOnceUntilReleased()
        {
            Start();
            Enter();
            // The key is added again on each of four frames to model one long hold, and only one
            // toggle may happen. A second toggle would put the icon back to on.
            for (int i = 0; i < 4; i++) { Host.KeysDown.Add(Keys.NumPad1); Tick(); }
            Assert.Equal(TintedOff, Tex("mf_icon_abs").Color);
            // A frame with no key held lets the script see the release, so the next press counts
            // as a new one.
            Tick();
            Key(Keys.NumPad1);
            Assert.Equal(Color.FromArgb(255, 150, 255, 150), Tex("mf_icon_abs_active").Color);
        }

        [Fact]
        public void KeyNameThatIsNoKeyKeepsTheDefault()
        {
            // "NotAKey" does not parse as a key name, so NumPad1 must still toggle ABS.
            Start("[Controls]\nABSKey=NotAKey\n");
            Enter();
            Key(Keys.NumPad1);
            Assert.Equal(TintedOff, Tex("mf_icon_abs").Color);
        }

        [Fact]
        public void PadButtonCountsOnlyWithControllerEnabledAndPadLastUsed()
        {
            Start("[Controller]\nEnableController=False\n");
            Enter();
            Press(GTA.Control.ScriptPadUp);
            Assert.Equal(Plain, Tex("mf_icon_abs").Color);
            // An empty ini restarts the script on defaults, which have the controller enabled.
            Start("");
            Enter();
            Host.Controls.Add(GTA.Control.ScriptPadUp);
            // The button is down, but the keyboard was the last device used, so the press is
            // ignored.
            Host.PadInUse = false;
            Tick();
            Assert.Equal(Plain, Tex("mf_icon_abs").Color);
            // Press marks the pad as in use, so this time ABS toggles off.
            Press(GTA.Control.ScriptPadUp);
            Assert.Equal(TintedOff, Tex("mf_icon_abs").Color);
        }
    }

    public class LayoutTests : ScriptTest
    {
        [Fact]
        public void DecimalCommaReadsAsDot()
        {
            // "1,5" checks that a comma decimal separator is read as 1.5.
            File.WriteAllText(IniPath, "[Motorfest]\nGlobal_Scale=1,5\n");
            var layout = new MotorfestLayout();
            layout.Load(ScriptSettings.Load(IniPath));
            Assert.Equal(1.5f, layout.globalScale);
        }

        [Fact]
        public void NeedlePivotTurnsStartPointIntoEndPoint()
        {
            // Turning (1,0) by 90 degrees gives (0,1) about the origin, so the derived pivot must
            // be (0,0).
            var layout = new MotorfestLayout { nStartX = 1, nStartY = 0, nEndX = 0, nEndY = 1, nStartAngle = 0, nEndAngle = 90 };
            layout.UpdatePrecomputes();
            Assert.Equal(0f, layout.Px, 4);
            Assert.Equal(0f, layout.Py, 4);
            // (11, 20) turned 90 degrees around (10, 20) is (10, 21).
            layout.nStartX = 11; layout.nStartY = 20; layout.nEndX = 10; layout.nEndY = 21;
            layout.UpdatePrecomputes();
            Assert.Equal(10f, layout.Px, 3);
            Assert.Equal(20f, layout.Py, 3);
        }

        [Fact]
        public void WhatSaveWritesLoadReadsBack()
        {
            var saved = new MotorfestLayout();
            int n = 20;
            // GetFields returns only public fields, so those are the ones checked for the round
            // trip.
            FieldInfo[] fields = typeof(MotorfestLayout).GetFields();
            foreach (FieldInfo f in fields)
            {
                // Each field gets a distinct value, so a value saved under another field's key
                // fails the comparison. The 0.25 tests that fractions survive.
                if (f.FieldType == typeof(float)) f.SetValue(saved, n++ + 0.25f);
                else if (f.FieldType == typeof(int)) f.SetValue(saved, n++);
            }
            // The loop leaves bool fields untouched, so this one is set by hand.
            saved.nColorChange = false;
            saved.UpdatePrecomputes();
            var settings = ScriptSettings.Load(IniPath);
            saved.Save(settings);
            // Writing to disk means Load below reads only what Save produced.
            settings.Save();
            var loaded = new MotorfestLayout();
            loaded.Load(ScriptSettings.Load(IniPath));
            foreach (FieldInfo f in fields) Assert.Equal(f.GetValue(saved), f.GetValue(loaded));
        }
    }

    public class AssistTests : ScriptTest
    {
        [Fact]
        public void AbsWinsOverEspAndEspOverTcs()
        {
            Start();
            var car = Enter();
            // Wheelspin (TCS), 16.7 degrees of slip (ESP) and full brake (ABS) at once.
            car.Velocity = new Vector3(6, 20, 0); car.WheelSpeed = 25; Host.ControlNormals[71] = 1f; Host.ControlNormals[72] = 1f;
            Tick(30);
            // ABS wins: torque stays at 1 while the brake is applied, and forward speed drops
            // below 19.5.
            Assert.Equal(1f, car.EngineTorqueMultiplier, 3);
            Assert.True(car.Velocity.Y < 19.5f);
            // With the brake released, slip and wheelspin remain. ESP must take over, cutting
            // torque into 0.85–0.95 and reducing sideways speed.
            Host.ControlNormals[72] = 0f;
            car.Velocity = new Vector3(6, 20, 0);
            Tick(30);
            Assert.InRange(car.EngineTorqueMultiplier, 0.85f, 0.95f);
            Assert.True(car.Velocity.X < 5.9f);
            // Slip is gone and only the 25 vs 20 m/s wheelspin remains, so TCS cuts torque much
            // harder, to about 0.47.
            car.Velocity = new Vector3(0, 20, 0);
            Tick(30);
            Assert.InRange(car.EngineTorqueMultiplier, 0.47f, 0.48f);
            // The extra frames come before reading the log, as other tests wait before reading
            // files the script writes.
            Tick(32);
            // The first logged engagements must appear in the order ABS, ESP, TCS.
            int abs = Log.IndexOf("Engagement: ABS"), esp = Log.IndexOf("Engagement: ESP"), tcs = Log.IndexOf("Engagement: TCS");
            Assert.True(abs >= 0 && abs < esp && esp < tcs);
        }

        [Fact]
        public void NothingEngagesWithAssistsOff()
        {
            Start("[Assists]\nEnable=False\n");
            var car = Enter();
            car.Velocity = new Vector3(6, 20, 0); car.WheelSpeed = 25; Host.ControlNormals[71] = 1f; Host.ControlNormals[72] = 1f;
            Tick(30);
            Assert.Equal(1f, car.EngineTorqueMultiplier);
            // The velocity must be untouched, down to each component.
            Assert.Equal(new Vector3(6, 20, 0), car.Velocity);
            // Switched on in the menu, then off again while ESP cuts torque.
            Host.ControlNormals[72] = 0f;
            OpenMenu();
            Choose("Enable Driving Assists");
            Tick(30);
            Assert.True(car.EngineTorqueMultiplier < 0.95f);
            Press(GTA.Control.FrontendAccept);
            // Switching assists off drops the torque cut in the same tick.
            Assert.Equal(1f, car.EngineTorqueMultiplier);
        }

        [Fact]
        public void TcsThresholdIsLowerInSportyThanInMild()
        {
            // Mode 0 is Mild and leaves torque at 1; mode 1 is Sporty and cuts it to 0.85.
            foreach (var (mode, torque) in new[] { (0, 1f), (1, 0.85f) })
            {
                Start($"[Assists]\nTCSMode={mode}\n");
                var car = Enter();
                // 2.5 m/s of wheelspin: past Sporty's 1.5, short of Mild's 3.5.
                car.Velocity = new Vector3(0, 10, 0); car.WheelSpeed = 12.5f; Host.ControlNormals[71] = 1f;
                Tick(30);
                Assert.Equal(torque, car.EngineTorqueMultiplier, 2);
            }
        }
    }

    public class MenuTests : ScriptTest
    {
        private void OpenLayout(string category)
        {
            Start();
            Enter();
            OpenMenu();
            Choose("Layout Editor");
            Choose(category);
        }

        [Fact]
        public void TypedSliderValueTakesACommaAndIsClampedToTheSlider()
        {
            OpenLayout("Global Settings");
            // ReadText supplies the typed value. "1,5" becomes scale 1.5, so the 350 base height
            // becomes 525.
            Host.ReadText = () => "1,5";
            Press(GTA.Control.FrontendAccept);
            Assert.Equal(350 * 1.5f, Tex("mf_bg_main").Size.Height, 2);
            // 9 is above the slider's range, so it clamps to 3.00, which shows as position 300/300
            // and a height of 1050.
            Host.ReadText = () => "9";
            Press(GTA.Control.FrontendAccept);
            Assert.Contains("> Global Scale [3.00] 300/300", Host.Menu);
            Assert.Equal(350 * 3f, Tex("mf_bg_main").Size.Height, 2);
        }

        [Fact]
        public void SweepSlidersShowAndTakeTheLayoutsOwnUnits()
        {
            OpenLayout("Needle & Sweep");
            // An offset of 0 sits at the slider's midpoint, 500 of 1000.
            Assert.Contains("  Sweep Offset X [0] 500/1000", Host.Menu);
            Select("Sweep Density");
            // The slider shows density 1.50 at position 15, a factor of ten.
            Assert.Equal("> Sweep Density (Step) [1.50] 15/100", Selected);
            Host.ReadText = () => "2";
            Press(GTA.Control.FrontendAccept);
            Tick(32);
            // Typed 2 reaches the ini as Arc_Step=2, in layout units rather than slider units.
            // Carriage returns are stripped so Windows line endings still match.
            Assert.Contains("Arc_Step=2\n", Ini.Replace("\r", ""));
        }

        [Fact]
        public void OpacitySliderMovesAndSnapsInStepsOf10()
        {
            OpenLayout("Gauge & Halftone");
            Select("Gauge Opacity");
            Press(GTA.Control.FrontendLeft);
            Assert.Contains("> Gauge Opacity [90%] 90/100", Host.Menu);
            // 90% of 255 is 229.5, stored as 229.
            Assert.Equal(229, Tex("mf_bg_main").Color.A);
            Host.ReadText = () => "46";
            Press(GTA.Control.FrontendAccept);
            // 46 snaps to 50%, and 255 × 0.5 = 127.5 is stored as 127.
            Assert.Equal(127, Tex("mf_bg_main").Color.A);
        }

        [Fact]
        public void ReloadReadsIniAgainRebuildsOpenMenuAndNotifies()
        {
            Start();
            Enter();
            OpenMenu();
            // The ini changes while the menu is open, so only the reload can pick it up.
            File.WriteAllText(IniPath, "[Global]\nUseMPH=True\n");
            Choose("Reload Configuration");
            Assert.Contains("mf_mph", Names);
            Assert.Contains("  Speed Unit (MPH) [x]", Host.Menu);
            // The rebuilt menu keeps the reload item selected.
            Assert.Equal("> Reload Configuration", Host.Menu.Last());
            Assert.Equal(new[] { "~g~Motorfest Profile Reloaded." }, Host.Notifications);
        }
    }

    public class HudTests : ScriptTest
    {
        /// <summary>
        /// Speed digit texture names, in the order they were drawn.
        /// </summary>
        private string[] Digits => Names.Where(n => n.StartsWith("mf_speed_")).ToArray();

        [Fact]
        public void OnlyTheLastThreeDigitsOfTheSpeedAreDrawn()
        {
            Start();
            // 1234 km/h as m/s. Only the last three digits, 2, 3 and 4, may be drawn.
            Enter().Velocity = new Vector3(0, 1234 / 3.6f, 0);
            Tick(80);
            Assert.Equal(new[] { "mf_speed_2", "mf_speed_3", "mf_speed_4" }, Digits);
        }

        [Fact]
        public void MphChangesTheDigitsAndTheUnit()
        {
            Start("[Global]\nUseMPH=True\n");
            // 20 m/s is about 44.7 mph, so 045 is drawn.
            Enter().Velocity = new Vector3(0, 20, 0);
            Tick(40);
            Assert.Equal(new[] { "mf_speed_0", "mf_speed_4", "mf_speed_5" }, Digits);
            Assert.Contains("mf_mph", Names);
            Assert.DoesNotContain("mf_kmh", Names);
        }

        [Fact]
        public void TrainOrPlaneGetsNoHud()
        {
            Start();
            Enter(VehicleClass.Trains);
            // A train gets no textures and no hidden game HUD parts.
            Assert.Empty(Host.Textures);
            Assert.Empty(Host.HiddenHud);
            Enter(VehicleClass.Planes);
            Assert.Empty(Host.Textures);
        }

        [Fact]
        public void NeedleTurnsRedAtTheTopOnlyWithColorChange()
        {
            foreach (var (change, color) in new[] { ("True", Color.FromArgb(255, 255, 60, 60)), ("False", Color.FromArgb(255, 255, 255, 255)) })
            {
                Start($"[Motorfest]\nNeedle_ColorChange={change}\n");
                // Full RPM puts the needle at the top of the dial.
                Enter().CurrentRPM = 1f;
                Tick();
                Assert.Equal(color, Tex("mf_arrow_ptr").Color);
            }
        }

        [Fact]
        public void WidthsFollowTheScreenAspectRatio()
        {
            Host.Resolution = new Size(2560, 1080);
            Start();
            Enter();
            // 16:9 over 64:27 narrows widths to three quarters; heights stay.
            Assert.Equal(315f, Tex("mf_bg_main").Size.Width, 2);
            Assert.Equal(420f, Tex("mf_bg_main").Size.Height, 2);
        }
    }

    public class LogTests : ScriptTest
    {
        [Fact]
        public void ExceptionInATickWritesErrorsAndLaterTicksDoNothing()
        {
            Start();
            // An ini that can't be written makes the next save throw inside OnTick.
            Directory.CreateDirectory(IniPath);
            Enter();
            // Toggling ABS leads to a save, which throws.
            Key(Keys.NumPad1);
            Tick(32);
            Assert.Contains("========== Errors ==========", Log);
            Assert.Contains("[CRITICAL] In OnTick:", Log);
            Tick();
            // After the error, ticks draw nothing at all.
            Assert.Empty(Host.Textures);
        }
    }
}
