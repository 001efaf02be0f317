/*
 * Holds the key and control bindings for the menu, the engine and the three assist toggles, reads
 * and writes them under the ini's Keys section, and turns raw key state into one-shot presses.
 * Keyboard bindings use key-state polling with edge detection kept here, while the engine binding
 * goes through the game's control system.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.UI;
using GTA.Native;

namespace MotorfestSpeedometer
{
    public class InputManager
    {
        /// <summary>
        /// These initializers only apply until Load runs, and Load passes the same values as its
        /// defaults.
        /// </summary>
        public Keys MenuKey { get; private set; } = Keys.Oemtilde;
        public GTA.Control EngineControl { get; private set; } = GTA.Control.SelectWeapon;
        public Keys ABSKey { get; private set; } = Keys.C;
        public Keys ESPKey { get; private set; } = Keys.N;
        public Keys TCSKey { get; private set; } = Keys.V;

        public InputManager()
        {
            MFLog.Log("Setup", "Input manager instance created with default fallback keys.", "INFO");
        }

        public void Load(ScriptSettings config)
        {
            MenuKey = config.GetValue<Keys>("Keys", "MenuKey", Keys.Oemtilde);
            ABSKey = config.GetValue<Keys>("Keys", "ABSKey", Keys.C);
            ESPKey = config.GetValue<Keys>("Keys", "ESPKey", Keys.N);
            TCSKey = config.GetValue<Keys>("Keys", "TCSKey", Keys.V);

            // The engine control is read as text and resolved through KeyMap, so names from its
            // control table, other enum names or the default all work; Save writes it back through
            // KeyMap.GetKey for the same round trip.
            string engineIni = config.GetValue<string>("Keys", "EngineControl", "SelectWeapon");
            EngineControl = KeyMap.GetValue<GTA.Control>(engineIni, GTA.Control.SelectWeapon);

            MFLog.Log("Configuration", $"Input mappings loaded successfully.\nMenu Key: {MenuKey}, Engine Control: {EngineControl}, ABS: {ABSKey}, ESP: {ESPKey}, TCS: {TCSKey}", "INFO");
        }

        public void Save(ScriptSettings config)
        {
            config.SetValue("Keys", "MenuKey", MenuKey);
            config.SetValue("Keys", "EngineControl", KeyMap.GetKey(EngineControl, "SelectWeapon"));
            config.SetValue("Keys", "ABSKey", ABSKey);
            config.SetValue("Keys", "ESPKey", ESPKey);
            config.SetValue("Keys", "TCSKey", TCSKey);
        }

        /// <summary>
        /// Shared by every keyboard binding: a key stays in the set while held, so HashSet.Add
        /// returns true only on the first polled frame of a press. A release is only noticed on a
        /// frame where that key is polled.
        /// </summary>
        private readonly HashSet<Keys> _heldKeys = new HashSet<Keys>();

        /// <summary>
        /// True only on the frame a key goes down; a release forgets the key for the next press.
        /// </summary>
        private bool IsKeyJustPressed(Keys key)
        {
            if (!Game.IsKeyPressed(key)) { _heldKeys.Remove(key); return false; }
            return _heldKeys.Add(key);
        }

        public bool IsMenuJustPressed() => IsKeyJustPressed(MenuKey);
        /// <summary>
        /// Also checks the disabled-control variant, so the press still counts on frames where the
        /// game has disabled that control.
        /// </summary>
        public bool IsEngineJustPressed() => Game.IsControlJustPressed(EngineControl) || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 1, (int)EngineControl);
        public bool IsABSJustPressed() => IsKeyJustPressed(ABSKey);
        public bool IsESPJustPressed() => IsKeyJustPressed(ESPKey);
        public bool IsTCSJustPressed() => IsKeyJustPressed(TCSKey);
    }
}
