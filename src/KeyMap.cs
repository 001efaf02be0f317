/*
 * Translates between ini text and enum values for keyboard keys and game controls. GetValue tries
 * three case-insensitive name tables in turn, each only when the requested enum type fits, then
 * falls back to Enum.Parse. GetKey does the reverse by scanning a table for the first name with a
 * matching value, and otherwise uses the enum's own name. InputManager uses the pair to load and
 * save the engine control as text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MotorfestSpeedometer
{
    public static class KeyMap
    {
        /// <summary>
        /// Friendly names for keyboard keys, compared ignoring case; some differ from the Keys
        /// enum's own names, such as Shift for ShiftKey and Alt for the Alt modifier.
        /// </summary>
        private static readonly Dictionary<string, Keys> KeyboardMap = new Dictionary<string, Keys>(StringComparer.OrdinalIgnoreCase)
        {
            { "F1", Keys.F1 }, { "F2", Keys.F2 }, { "F3", Keys.F3 }, { "F4", Keys.F4 }, { "F5", Keys.F5 },
            { "F6", Keys.F6 }, { "F7", Keys.F7 }, { "F8", Keys.F8 }, { "F9", Keys.F9 }, { "F10", Keys.F10 },
            { "F11", Keys.F11 }, { "F12", Keys.F12 },
            { "A", Keys.A }, { "B", Keys.B }, { "C", Keys.C }, { "D", Keys.D }, { "E", Keys.E },
            { "F", Keys.F }, { "G", Keys.G }, { "H", Keys.H }, { "I", Keys.I }, { "J", Keys.J },
            { "K", Keys.K }, { "L", Keys.L }, { "M", Keys.M }, { "N", Keys.N }, { "O", Keys.O },
            { "P", Keys.P }, { "Q", Keys.Q }, { "R", Keys.R }, { "S", Keys.S }, { "T", Keys.T },
            { "U", Keys.U }, { "V", Keys.V }, { "W", Keys.W }, { "X", Keys.X }, { "Y", Keys.Y }, { "Z", Keys.Z },
            { "NumPad0", Keys.NumPad0 }, { "NumPad1", Keys.NumPad1 }, { "NumPad2", Keys.NumPad2 },
            { "NumPad3", Keys.NumPad3 }, { "NumPad4", Keys.NumPad4 }, { "NumPad5", Keys.NumPad5 },
            { "NumPad6", Keys.NumPad6 }, { "NumPad7", Keys.NumPad7 }, { "NumPad8", Keys.NumPad8 }, { "NumPad9", Keys.NumPad9 },
            { "Add", Keys.Add }, { "Subtract", Keys.Subtract }, { "Multiply", Keys.Multiply }, { "Divide", Keys.Divide }, { "Decimal", Keys.Decimal },
            { "Shift", Keys.ShiftKey }, { "LShiftKey", Keys.LShiftKey }, { "RShiftKey", Keys.RShiftKey },
            { "Control", Keys.ControlKey }, { "LControlKey", Keys.LControlKey }, { "RControlKey", Keys.RControlKey },
            { "Alt", Keys.Alt }, { "LMenu", Keys.LMenu }, { "RMenu", Keys.RMenu },
            { "Up", Keys.Up }, { "Left", Keys.Left }, { "Right", Keys.Right }, { "Down", Keys.Down }, { "Space", Keys.Space },
            { "Tab", Keys.Tab }, { "Back", Keys.Back }, { "Delete", Keys.Delete }, { "Enter", Keys.Enter }, { "Return", Keys.Return }, { "Escape", Keys.Escape },
            { "Oemtilde", Keys.Oemtilde }, { "OemOpenBrackets", Keys.OemOpenBrackets }, { "OemCloseBrackets", Keys.OemCloseBrackets },
            { "OemPipe", Keys.OemPipe }, { "OemSemicolon", Keys.OemSemicolon }, { "Oem7", Keys.Oem7 }, { "Oemcomma", Keys.Oemcomma },
            { "OemPeriod", Keys.OemPeriod }, { "Oem2", Keys.Oem2 }, { "Home", Keys.Home }, { "End", Keys.End }, { "PageUp", Keys.PageUp },
            { "PageDown", Keys.PageDown }, { "Insert", Keys.Insert }, { "PrintScreen", Keys.PrintScreen }, { "Pause", Keys.Pause }
        };

        /// <summary>
        /// Raw numbers returned for these names when GetValue is asked for int or Keys. GetKey
        /// never scans this table, so these names are never written back.
        /// </summary>
        private static readonly Dictionary<string, int> ControllerMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "PS_Square", 0 }, { "PS_X", 1 }, { "PS_Triangle", 3 }, { "PS_Circle", 2 }, { "PS_Select", 4 }, { "PS_L3", 10 }, { "PS_R3", 11 },
            { "L1", 12 }, { "R1", 13 }, { "DPadUp", 27 }, { "DPadDown", 27116 }, { "DPadLeft", 27167 }, { "DPadRight", 27120 },
            { "L2_Alt", 266 }, { "Start", 9 }, { "Back", 8 }, { "LeftThumb_Alt", 10 }, { "RightThumb_Alt", 11 },
            { "XB_B", 280 }, { "XB_Y", 281 }, { "XB_X", 279 }, { "XB_A", 35 }
        };

        /// <summary>
        /// Control names GetValue can resolve for GTA.Control, and the names GetKey writes back for
        /// those controls.
        /// </summary>
        private static readonly Dictionary<string, GTA.Control> ControlMap = new Dictionary<string, GTA.Control>(StringComparer.OrdinalIgnoreCase)
        {
            { "PhoneSelect", GTA.Control.PhoneSelect }, { "SelectWeapon", GTA.Control.SelectWeapon },
            { "SelectCharacterFranklin", GTA.Control.SelectCharacterFranklin }, { "SelectCharacterMichael", GTA.Control.SelectCharacterMichael },
            { "SelectCharacterTrevor", GTA.Control.SelectCharacterTrevor }, { "SelectCharacterMultiplayer", GTA.Control.SelectCharacterMultiplayer },
            { "ReplayStartStopRecording", GTA.Control.ReplayStartStopRecording }, { "ReplayStopRecording", GTA.Control.ReplayStopRecording },
            { "HUDSpecial", GTA.Control.HUDSpecial }, { "SelectRadioWheel", GTA.Control.SelectRadioWheel }, { "CoverOrRadio", GTA.Control.CoverOrRadio }
        };

        /// <summary>
        /// Returns defaultValue on null, blank or "0" input and on anything no table or Enum.Parse
        /// accepts. Example: " selectweapon " is trimmed, misses the first two tables and matches
        /// the control table ignoring case, giving GTA.Control.SelectWeapon.
        /// </summary>
        public static TEnum GetValue<TEnum>(string input, TEnum defaultValue) where TEnum : struct
        {
            if (string.IsNullOrEmpty(input) || input.Trim().Length == 0 || input.Trim() == "0") return defaultValue;
            string cleanInput = input.Trim();
            // Each lookup runs before its type check, so a name found in a table for the wrong
            // type just falls through to the next step.
            if (KeyboardMap.TryGetValue(cleanInput, out Keys keyVal) && typeof(TEnum) == typeof(Keys)) return (TEnum)(object)keyVal;
            if (ControllerMap.TryGetValue(cleanInput, out int controllerVal) && (typeof(TEnum) == typeof(int) || typeof(TEnum) == typeof(Keys))) return (TEnum)Enum.ToObject(typeof(TEnum), controllerVal);
            if (ControlMap.TryGetValue(cleanInput, out GTA.Control cVal) && typeof(TEnum) == typeof(GTA.Control)) return (TEnum)(object)cVal;
            // Parsing ignores case; any exception, including one for an unknown name, yields
            // defaultValue.
            try { return (TEnum)Enum.Parse(typeof(TEnum), cleanInput, true); } catch { return defaultValue; }
        }

        /// <summary>
        /// Reverse of GetValue for Keys and GTA.Control: the value goes through Convert.ToInt32 and
        /// is looked up in the matching table. Other enum types, and values missing from the table,
        /// use ToString, which GetValue's Enum.Parse fallback can read back.
        /// </summary>
        public static string GetKey<TEnum>(TEnum value, string defaultKeyName) where TEnum : struct
        {
            if (typeof(TEnum) == typeof(Keys))
            {
                Keys keysVal = (Keys)Convert.ToInt32(value);
                // Linear scan; when several names share one value, the first one met is returned.
                foreach (var pair in KeyboardMap) if (pair.Value == keysVal) return pair.Key;
                return keysVal.ToString();
            }
            if (typeof(TEnum) == typeof(GTA.Control))
            {
                GTA.Control controlVal = (GTA.Control)Convert.ToInt32(value);
                foreach (var pair in ControlMap) if (pair.Value == controlVal) return pair.Key;
                return controlVal.ToString();
            }
            return value.ToString();
        }
    }
}
