// Stand-in for ScriptHookVDotNet 3 (GTA, GTA.Native, GTA.Math, GTA.UI): only the members that src/
// calls. The game's state lives in ScriptHost.Host, which the host program or a test sets each frame.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using ScriptHost;

namespace GTA
{
    /// <summary>
    /// Base class of every script; the host raises Tick once a frame and Aborted when the game ends.
    /// </summary>
    public abstract class Script
    {
        public event EventHandler Tick;
        public event EventHandler Aborted;

        public void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseAborted()
        {
            Aborted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// An INI file: [Section] lines, then key=value lines. Sections and keys ignore case.
    /// </summary>
    public sealed class ScriptSettings
    {
        private readonly string _path;
        private readonly Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private ScriptSettings(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Reads the file when it exists, else starts empty.
        /// </summary>
        public static ScriptSettings Load(string path)
        {
            var settings = new ScriptSettings(path);
            string[] lines;
            // Read first, not File.Exists: under Mono only reads and writes follow MONO_IOMAP.
            try { lines = File.ReadAllLines(path); }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException) { return settings; }
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) settings.SetValue(section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
            return settings;
        }

        /// <summary>
        /// Converts the stored text to T (enums by name, numbers in the invariant culture); gives
        /// defaultValue when the key is missing or the text doesn't convert.
        /// </summary>
        public T GetValue<T>(string section, string name, T defaultValue)
        {
            if (!_sections.TryGetValue(section, out var keys) || !keys.TryGetValue(name, out string text)) return defaultValue;
            try
            {
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                return defaultValue;
            }
        }

        public void SetValue<T>(string section, string name, T value)
        {
            if (!_sections.TryGetValue(section, out var keys)) _sections[section] = keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            keys[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes every section and key, those read from the file included.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in _sections)
            {
                lines.Add($"[{section.Key}]");
                foreach (var key in section.Value) lines.Add($"{key.Key}={key.Value}");
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public static class Game
    {
        public static int GameTime => Host.Current.GameTime;
        public static float LastFrameTime => Host.Current.LastFrameTime;
        public static Player Player => Host.Current.Player;

        public static bool IsKeyPressed(Keys key) => Host.Current.KeysDown.Contains(key);
        public static bool IsControlPressed(Control control) => Host.Current.Controls.Contains(control);
        // A control the host gives is pressed in one frame only, so it is always just pressed.
        public static bool IsControlJustPressed(Control control) => Host.Current.Controls.Contains(control);

        /// <summary>
        /// The text the host reads for the on-screen keyboard, cut to maxLength; null when none comes.
        /// </summary>
        public static string GetUserInput(WindowTitle windowTitle, string defaultText, int maxLength)
        {
            string text = Host.Current.ReadText();
            return text != null && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }

    public sealed class Player
    {
        public Ped Character { get; } = new Ped();
    }

    public sealed class Ped
    {
        public Vehicle CurrentVehicle { get; set; }

        public bool IsInVehicle() => CurrentVehicle != null;
    }

    /// <summary>
    /// A vehicle whose state the host sets; EngineTorqueMultiplier and Velocity keep what the script sets.
    /// </summary>
    public sealed class Vehicle
    {
        public VehicleClass ClassType { get; set; }
        public bool IsEngineRunning { get; set; }
        public float CurrentRPM { get; set; }
        public int CurrentGear { get; set; }
        public float WheelSpeed { get; set; }
        public bool IsInAir { get; set; }
        public float EngineTorqueMultiplier { get; set; } = 1.0f;
        public GTA.Math.Vector3 Velocity { get; set; }
        public GTA.Math.Vector3 ForwardVector { get; set; }
        public GTA.Math.Vector3 RightVector { get; set; }
        public GTA.Math.Vector3 RotationVelocity { get; set; }
        public float Speed => Velocity.Length();

        // The host never deletes a vehicle it made.
        public bool Exists() => true;
    }

    public enum VehicleClass
    {
        Sports, Trains, Planes
    }

    public enum WindowTitle
    {
        FMMC_KEY_TIP10
    }

    public enum Control
    {
        InteractionMenu, ScriptRDown, ScriptPadUp, ScriptPadRight, ScriptPadDown,
        FrontendAccept, FrontendCancel, FrontendUp, FrontendDown, FrontendLeft, FrontendRight, VehicleHandbrake,
        PhoneSelect, SelectWeapon, SelectCharacterFranklin, SelectCharacterMichael, SelectCharacterTrevor,
        SelectCharacterMultiplayer, ReplayStartStopRecording, ReplayStopRecording, HUDSpecial, SelectRadioWheel, CoverOrRadio
    }
}

namespace GTA.Native
{
    public enum Hash
    {
        SET_VEHICLE_ENGINE_ON, HIDE_HUD_COMPONENT_THIS_FRAME, GET_CONTROL_NORMAL, IS_USING_KEYBOARD_AND_MOUSE
    }

    public static class Function
    {
        public static void Call(Hash hash, params object[] arguments)
        {
            Run(hash, arguments);
        }

        public static T Call<T>(Hash hash, params object[] arguments)
        {
            return (T)Run(hash, arguments);
        }

        private static object Run(Hash hash, object[] arguments)
        {
            switch (hash)
            {
                case Hash.SET_VEHICLE_ENGINE_ON:
                    ((Vehicle)arguments[0]).IsEngineRunning = (bool)arguments[1];
                    return null;
                case Hash.HIDE_HUD_COMPONENT_THIS_FRAME:
                    Host.Current.HiddenHud.Add((int)arguments[0]);
                    return null;
                case Hash.GET_CONTROL_NORMAL:
                    return Host.Current.ControlNormals.TryGetValue((int)arguments[1], out float value) ? value : 0f;
                default:
                    // IS_USING_KEYBOARD_AND_MOUSE
                    return !Host.Current.PadInUse;
            }
        }
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x; Y = y; Z = z;
        }

        public static float Dot(Vector3 left, Vector3 right) => left.X * right.X + left.Y * right.Y + left.Z * right.Z;
        public float LengthSquared() => Dot(this, this);
        public float Length() => (float)System.Math.Sqrt(LengthSquared());
        public Vector3 Normalized => this * (1f / Length());

        public static Vector3 operator -(Vector3 left, Vector3 right) => new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        public static Vector3 operator *(Vector3 vector, float scale) => new Vector3(vector.X * scale, vector.Y * scale, vector.Z * scale);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", X, Y, Z);
    }
}

namespace GTA.UI
{
    public static class Notification
    {
        public static void Show(string message)
        {
            Host.Current.Notifications.Add(message);
        }
    }

    public static class Screen
    {
        public static Size Resolution => Host.Current.Resolution;
    }
}
