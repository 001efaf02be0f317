using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using ScriptHost;
using Xunit;

// The stand-in game state is static (Host.Current), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MotorfestSpeedometer.Tests
{
    /// <summary>
    /// Drives MotorfestHudScript the way the host does, in a temporary folder holding scripts\.
    /// </summary>
    public abstract class ScriptTest : IDisposable
    {
        protected const string IniPath = "scripts/MotorfestSpeedometer.ini";
        protected readonly Host Host = new Host();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "mf-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousFolder = Environment.CurrentDirectory;

        protected ScriptTest()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "scripts"));
            Environment.CurrentDirectory = _folder;
            Host.Current = Host;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previousFolder;
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Writes the ini (when given), constructs the script and runs its first tick.
        /// </summary>
        protected void Start(string ini = null)
        {
            if (ini != null) File.WriteAllText(IniPath, ini);
            Host.Scripts.Clear();
            Host.Scripts.Add(new MotorfestHudScript());
            Tick();
        }

        /// <summary>
        /// As the host's enter command; the ticks let the script's 100 ms poll see the vehicle.
        /// </summary>
        protected Vehicle Enter(VehicleClass type = VehicleClass.Sports)
        {
            var car = new Vehicle { ClassType = type, IsEngineRunning = true, ForwardVector = new Vector3(0, 1, 0), RightVector = new Vector3(1, 0, 0) };
            Host.Player.Character.CurrentVehicle = car;
            Tick(8);
            return car;
        }

        protected void Tick(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Host.Tick();
        }

        protected void Key(Keys key)
        {
            Host.KeysDown.Add(key);
            Host.PadInUse = false;
            Tick();
        }

        protected void Press(GTA.Control control)
        {
            Host.Controls.Add(control);
            Host.PadInUse = true;
            Tick();
        }

        protected void OpenMenu()
        {
            Key(Keys.F11);
            Tick();
        }

        /// <summary>
        /// Moves down to the item whose title holds the text.
        /// </summary>
        protected void Select(string title)
        {
            for (int i = 0; i < 20 && !Selected.Contains(title); i++) Press(GTA.Control.FrontendDown);
        }

        protected void Choose(string title)
        {
            Select(title);
            Press(GTA.Control.FrontendAccept);
        }

        protected string Selected => Host.Menu.FirstOrDefault(line => line.StartsWith(">")) ?? "";
        protected List<string> Names => Host.Textures.Select(t => t.Name).ToList();
        protected DrawnTexture Tex(string name) => Host.Textures.Single(t => t.Name == name);
        protected string Ini => File.ReadAllText(IniPath);
        protected string Log => File.ReadAllText("scripts/MFLog.txt");
    }
}
