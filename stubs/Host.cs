// Host stand-in: does ScriptHookVDotNet's part. It loads every Script subclass from scripts\*.dll,
// raises Tick once a frame (16 ms) and Aborted at the end, and holds the stand-in game's state, which
// commands typed on standard input set (see Program.Usage). Tests drive a Host the same way.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace ScriptHost
{
    public sealed class Host
    {
        /// <summary>
        /// The game that the GTA and LemonUI stand-ins read and write.
        /// </summary>
        public static Host Current = new Host();

        public readonly List<Script> Scripts = new List<Script>();

        // Input and state that the host sets.
        public int GameTime;
        public float LastFrameTime;
        public readonly Player Player = new Player();
        public readonly HashSet<Keys> KeysDown = new HashSet<Keys>();
        public readonly HashSet<GTA.Control> Controls = new HashSet<GTA.Control>();
        public bool PadInUse;
        public readonly Dictionary<int, float> ControlNormals = new Dictionary<int, float>();
        public Size Resolution = new Size(1920, 1080);
        public Func<string> ReadText = () => null;

        // What the last frame showed.
        public readonly List<DrawnTexture> Textures = new List<DrawnTexture>();
        public readonly List<string> Menu = new List<string>();
        public readonly SortedSet<int> HiddenHud = new SortedSet<int>();
        public readonly List<string> Notifications = new List<string>();

        /// <summary>
        /// Constructs every Script subclass in the DLLs of the folder, as ScriptHookVDotNet does.
        /// </summary>
        public void LoadScripts(string folder)
        {
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
                {
                    Scripts.Add((Script)Activator.CreateInstance(type));
                }
            }
        }

        /// <summary>
        /// One frame of 16 ms: keys and controls given for it are down during it only.
        /// </summary>
        public void Tick()
        {
            // Game time advances a fixed 16 ms and LastFrameTime is a fixed 0.016 s per frame in
            // this stub, whereas in the game both follow the real frame time.
            GameTime += 16;
            LastFrameTime = 0.016f;
            Textures.Clear(); Menu.Clear(); HiddenHud.Clear();
            // An exception from a script's Tick leaves this loop and this method in this stub,
            // whereas ScriptHookVDotNet catches it and aborts only that script.
            foreach (Script script in Scripts) script.RaiseTick();
            // Keys and controls are released after each frame here, so an input held for several
            // frames must be given again each frame, unlike the game, where they stay down while
            // held.
            KeysDown.Clear();
            Controls.Clear();
        }

        public void Abort()
        {
            foreach (Script script in Scripts) script.RaiseAborted();
        }
    }

    public sealed class DrawnTexture
    {
        public readonly string Dictionary, Name;
        public readonly PointF Position;
        public readonly SizeF Size;
        public readonly float Heading;
        public readonly Color Color;

        public DrawnTexture(string dictionary, string name, PointF position, SizeF size, float heading, Color color)
        {
            Dictionary = dictionary; Name = name; Position = position; Size = size; Heading = heading; Color = color;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "{0}/{1} at ({2:0.#}, {3:0.#}) size {4:0.#}x{5:0.#} heading {6:0.#} colour {7},{8},{9},{10}",
            Dictionary, Name, Position.X, Position.Y, Size.Width, Size.Height, Heading, Color.A, Color.R, Color.G, Color.B);
    }

    public static class Program
    {
        private const string Usage = "commands: enter [CLASS] | leave | set PROPERTY VALUE | key KEY | pad CONTROL | normal ID VALUE | resolution W H | tick [N] | show | quit";

        public static void Main()
        {
            Host host = Host.Current;
            // The script's typed text is the next input line.
            host.ReadText = Console.ReadLine;
            host.LoadScripts("scripts");
            Console.WriteLine($"{host.Scripts.Count} script(s) loaded; {Usage}");
            Vehicle vehicle = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                try
                {
                    switch (words[0])
                    {
                        case "enter":
                            vehicle = new Vehicle
                            {
                                ClassType = words.Length > 1 ? Parse<VehicleClass>(words[1]) : VehicleClass.Sports,
                                IsEngineRunning = true,
                                ForwardVector = new Vector3(0, 1, 0),
                                RightVector = new Vector3(1, 0, 0),
                            };
                            host.Player.Character.CurrentVehicle = vehicle;
                            break;
                        case "leave":
                            host.Player.Character.CurrentVehicle = null;
                            break;
                        case "set":
                            SetProperty(vehicle, words);
                            break;
                        case "key":
                            host.KeysDown.Add(Parse<Keys>(words[1]));
                            host.PadInUse = false;
                            break;
                        case "pad":
                            host.Controls.Add(Parse<GTA.Control>(words[1]));
                            host.PadInUse = true;
                            break;
                        case "normal":
                            host.ControlNormals[int.Parse(words[1])] = Number(words[2]);
                            break;
                        case "resolution":
                            host.Resolution = new Size(int.Parse(words[1]), int.Parse(words[2]));
                            break;
                        case "tick":
                            for (int i = words.Length > 1 ? int.Parse(words[1]) : 1; i > 0; i--) host.Tick();
                            break;
                        case "show":
                            Show(host, vehicle);
                            break;
                        default:
                            Console.WriteLine($"unknown command '{words[0]}'; {Usage}");
                            break;
                    }
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
                {
                    Console.WriteLine($"skipped '{line}': {e.Message}");
                }
            }
            host.Abort();
        }

        private static T Parse<T>(string name) where T : struct
        {
            if (Enum.TryParse(name, true, out T value) && Enum.IsDefined(typeof(T), value)) return value;
            throw new FormatException($"no {typeof(T).Name} named '{name}'");
        }

        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static void SetProperty(Vehicle vehicle, string[] words)
        {
            if (vehicle == null) throw new ArgumentException("no vehicle: enter one first");
            PropertyInfo property = typeof(Vehicle).GetProperty(words[1]);
            if (property == null || !property.CanWrite) throw new ArgumentException($"no vehicle property '{words[1]}' to set");
            Type type = property.PropertyType;
            object value;
            if (type == typeof(Vector3)) value = new Vector3(Number(words[2]), Number(words[3]), Number(words[4]));
            else if (type == typeof(float)) value = Number(words[2]);
            else if (type == typeof(int)) value = int.Parse(words[2], CultureInfo.InvariantCulture);
            else if (type == typeof(bool)) value = bool.Parse(words[2]);
            else value = Parse<VehicleClass>(words[2]);
            property.SetValue(vehicle, value);
        }

        private static void Show(Host host, Vehicle vehicle)
        {
            foreach (DrawnTexture texture in host.Textures) Console.WriteLine($"texture {texture}");
            Console.WriteLine(host.Menu.Count == 0 ? "menu: none" : "menu:\n  " + string.Join("\n  ", host.Menu));
            Console.WriteLine("hidden HUD components: " + string.Join(" ", host.HiddenHud));
            foreach (string note in host.Notifications) Console.WriteLine($"notification: {note}");
            host.Notifications.Clear();
            if (vehicle != null) Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "vehicle: EngineTorqueMultiplier {0:0.###} Velocity {1} IsEngineRunning {2}", vehicle.EngineTorqueMultiplier, vehicle.Velocity, vehicle.IsEngineRunning));
        }
    }
}
