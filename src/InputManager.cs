/*
 * Maps keyboard keys and game controls to HUD actions, read from and written to the Controls and
 * Controller sections of a ScriptSettings file. Load replaces each key or button binding whose
 * stored name parses as the matching enum and keeps the current value otherwise, so the property
 * initializers act as defaults. Each action query combines an edge-detected keyboard check,
 * tracked in a set of held keys, with the game's own just-pressed test for the controller. The
 * controller test counts only when controller input is enabled and the last input came from a
 * gamepad.
 */
using System.Collections.Generic;
using GTA;

namespace MotorfestSpeedometer
{
    /// <summary>
    /// Manages keyboard and controller bindings, including just-pressed detection for held keys.
    /// </summary>
    public class InputManager
    {
        /// <summary>
        /// Each line reads a name with a fallback equal to the property's initializer. A stored
        /// name that does not parse as the enum leaves the binding unchanged instead of throwing,
        /// so text such as "F13x" for the menu key keeps F11.
        /// </summary>
        public void Load(ScriptSettings config)
        {
            if (System.Enum.TryParse(config.GetValue<string>("Controls", "MenuKey", "F11"), out System.Windows.Forms.Keys mKey)) MenuKey = mKey;
            if (System.Enum.TryParse(config.GetValue<string>("Controls", "EngineKey", "Z"), out System.Windows.Forms.Keys eKey)) EngineKey = eKey;
            if (System.Enum.TryParse(config.GetValue<string>("Controls", "ABSKey", "NumPad1"), out System.Windows.Forms.Keys aKey)) ABSKey = aKey;
            if (System.Enum.TryParse(config.GetValue<string>("Controls", "ESPKey", "NumPad2"), out System.Windows.Forms.Keys spKey)) ESPKey = spKey;
            if (System.Enum.TryParse(config.GetValue<string>("Controls", "TCSKey", "NumPad3"), out System.Windows.Forms.Keys tKey)) TCSKey = tKey;

            EnableController = config.GetValue<bool>("Controller", "EnableController", true);
            if (System.Enum.TryParse(config.GetValue<string>("Controller", "MenuButton", "InteractionMenu"), out Control mBtn)) MenuButton = mBtn;
            if (System.Enum.TryParse(config.GetValue<string>("Controller", "EngineButton", "ScriptRDown"), out Control eBtn)) EngineButton = eBtn;
            if (System.Enum.TryParse(config.GetValue<string>("Controller", "ABSButton", "ScriptPadUp"), out Control aBtn)) ABSButton = aBtn;
            if (System.Enum.TryParse(config.GetValue<string>("Controller", "ESPButton", "ScriptPadRight"), out Control spBtn)) ESPButton = spBtn;
            if (System.Enum.TryParse(config.GetValue<string>("Controller", "TCSButton", "ScriptPadDown"), out Control tBtn)) TCSButton = tBtn;

            // Save writes none of these six navigation buttons, so their values come only from the
            // settings file or the initializers.
            if (System.Enum.TryParse(config.GetValue<string>("Controller", "SelectButton", "FrontendAccept"), out Control sBtn)) SelectButton = sBtn;
            if (System.Enum.TryParse(config.GetValue<string>("Controller", "BackButton", "FrontendCancel"), out Control bBtn)) BackButton = bBtn;
            if (System.Enum.TryParse(config.GetValue<string>("Controller", "UpButton", "FrontendUp"), out Control upBtn)) UpButton = upBtn;
            if (System.Enum.TryParse(config.GetValue<string>("Controller", "DownButton", "FrontendDown"), out Control dnBtn)) DownButton = dnBtn;
            if (System.Enum.TryParse(config.GetValue<string>("Controller", "LeftButton", "FrontendLeft"), out Control lBtn)) LeftButton = lBtn;
            if (System.Enum.TryParse(config.GetValue<string>("Controller", "RightButton", "FrontendRight"), out Control rBtn)) RightButton = rBtn;
        }

        /// <summary>
        /// Writes bindings as enum names, the same form Load parses back, so a saved file reloads
        /// to the same values.
        /// </summary>
        public void Save(ScriptSettings config)
        {
            config.SetValue("Controls", "MenuKey", MenuKey.ToString());
            config.SetValue("Controls", "EngineKey", EngineKey.ToString());
            config.SetValue("Controls", "ABSKey", ABSKey.ToString());
            config.SetValue("Controls", "ESPKey", ESPKey.ToString());
            config.SetValue("Controls", "TCSKey", TCSKey.ToString());

            config.SetValue("Controller", "EnableController", EnableController);
            config.SetValue("Controller", "MenuButton", MenuButton.ToString());
            config.SetValue("Controller", "EngineButton", EngineButton.ToString());
            config.SetValue("Controller", "ABSButton", ABSButton.ToString());
            config.SetValue("Controller", "ESPButton", ESPButton.ToString());
            config.SetValue("Controller", "TCSButton", TCSButton.ToString());
        }

        // --- INTERNAL DETECTION HELPERS ---
        private readonly HashSet<System.Windows.Forms.Keys> _heldKeys = new HashSet<System.Windows.Forms.Keys>();

        private bool IsGamepadActive()
        {
            // True when the last input did not come from keyboard and mouse.
            return !GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_USING_KEYBOARD_AND_MOUSE, 2);
        }

        /// <summary>
        /// Returns true only on the first call that sees the key down. The key then stays in
        /// _heldKeys, and later calls return false until a call sees it released and removes it.
        /// Release is noticed only when this method is called for that key, so it must be polled
        /// every tick; a key released and pressed again between two polls reads as still held. The
        /// set is keyed by key, so if two actions share a key, the first query in a tick takes the
        /// edge and the other returns false.
        /// </summary>
        private bool IsKeyJustPressed(System.Windows.Forms.Keys key)
        {
            // None marks an unbound key: it never fires and is never added to the set.
            if (key == System.Windows.Forms.Keys.None) return false;
            
            if (Game.IsKeyPressed(key))
            {
                if (!_heldKeys.Contains(key))
                {
                    _heldKeys.Add(key);
                    return true;
                }
            }
            else
            {
                _heldKeys.Remove(key);
            }
            return false;
        }

        public bool IsMenuJustPressed()
        {
            // The keyboard test runs first on every call, so its held state stays current. The
            // controller is asked only when the keyboard did not fire, and it counts only if
            // enabled and a gamepad is the active device.
            return IsKeyJustPressed(MenuKey) || 
                   (EnableController && IsGamepadActive() && Game.IsControlJustPressed(MenuButton));
        }

        public bool IsEngineJustPressed()
        {
            return IsKeyJustPressed(EngineKey) || 
                   (EnableController && IsGamepadActive() && Game.IsControlJustPressed(EngineButton));
        }

        public bool IsABSJustPressed()
        {
            return IsKeyJustPressed(ABSKey) || 
                   (EnableController && IsGamepadActive() && Game.IsControlJustPressed(ABSButton));
        }

        public bool IsESPJustPressed()
        {
            return IsKeyJustPressed(ESPKey) || 
                   (EnableController && IsGamepadActive() && Game.IsControlJustPressed(ESPButton));
        }

        public bool IsTCSJustPressed()
        {
            return IsKeyJustPressed(TCSKey) || 
                   (EnableController && IsGamepadActive() && Game.IsControlJustPressed(TCSButton));
        }
        
        /// <summary>
        /// The setters are private, so only Load changes the bindings after construction. The
        /// initializers are the values used when no settings are loaded.
        /// </summary>
        public System.Windows.Forms.Keys MenuKey { get; private set; } = System.Windows.Forms.Keys.F11;
        public System.Windows.Forms.Keys EngineKey { get; private set; } = System.Windows.Forms.Keys.Z;
        public System.Windows.Forms.Keys ABSKey { get; private set; } = System.Windows.Forms.Keys.NumPad1;
        public System.Windows.Forms.Keys ESPKey { get; private set; } = System.Windows.Forms.Keys.NumPad2;
        public System.Windows.Forms.Keys TCSKey { get; private set; } = System.Windows.Forms.Keys.NumPad3;

        /// <summary>
        /// When false, every action query ignores the controller buttons and relies on the keyboard
        /// alone.
        /// </summary>
        public bool EnableController { get; private set; } = true;
        public Control MenuButton { get; private set; } = Control.InteractionMenu;
        public Control EngineButton { get; private set; } = Control.ScriptRDown;
        public Control ABSButton { get; private set; } = Control.ScriptPadUp;
        public Control ESPButton { get; private set; } = Control.ScriptPadRight; 
        public Control TCSButton { get; private set; } = Control.ScriptPadDown;     

        public Control SelectButton { get; private set; } = Control.FrontendAccept;
        public Control BackButton { get; private set; } = Control.FrontendCancel;
        public Control UpButton { get; private set; } = Control.FrontendUp;
        public Control DownButton { get; private set; } = Control.FrontendDown;
        public Control LeftButton { get; private set; } = Control.FrontendLeft;
        public Control RightButton { get; private set; } = Control.FrontendRight;
    }
}
