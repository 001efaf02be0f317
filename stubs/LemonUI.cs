// Stand-in for LemonUI (LemonUI.SHVDN3): menus run from the game's frontend controls and are drawn as
// text into ScriptHost.Host.Menu; a ScaledTexture's Draw records itself in ScriptHost.Host.Textures.
// It loads no image. Only the members that src/ calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GTA;
using LemonUI.Menus;
using ScriptHost;

namespace LemonUI
{
    public sealed class ObjectPool
    {
        private readonly List<NativeMenu> _menus = new List<NativeMenu>();

        public bool AreAnyVisible => _menus.Any(m => m.Visible);

        public void Add(NativeMenu menu)
        {
            _menus.Add(menu);
        }

        public void HideAll()
        {
            foreach (NativeMenu menu in _menus.Where(m => m.Visible).ToList()) menu.Close();
        }

        /// <summary>
        /// Runs the open menu from this frame's controls, then draws the menu that is open after it.
        /// </summary>
        public void Process()
        {
            // Only the first visible menu in the pool is run and drawn in this stub.
            _menus.FirstOrDefault(m => m.Visible)?.Process();
            _menus.FirstOrDefault(m => m.Visible)?.Draw();
        }
    }
}

namespace LemonUI.Menus
{
    public sealed class NativeMenu
    {
        private readonly List<NativeItem> _items = new List<NativeItem>();
        private readonly string _title, _subtitle;
        private int _selected;
        private NativeMenu _parent;

        public event EventHandler Closed;

        public NativeMenu(string title, string subtitle)
        {
            _title = title;
            _subtitle = subtitle;
        }

        public bool Visible { get; set; }

        public void Add(NativeItem item)
        {
            _items.Add(item);
        }

        public void AddSubMenu(NativeMenu menu)
        {
            menu._parent = this;
            Add(new NativeSubmenuItem(menu));
        }

        public void Clear()
        {
            _items.Clear();
        }

        internal void Close()
        {
            Visible = false;
            Closed?.Invoke(this, EventArgs.Empty);
        }

        internal void Process()
        {
            if (Game.IsControlJustPressed(Control.FrontendCancel))
            {
                Close();
                if (_parent != null) _parent.Visible = true;
                return;
            }
            if (_items.Count == 0) return;
            if (_selected >= _items.Count) _selected = 0;
            NativeItem item = _items[_selected];
            if (Game.IsControlJustPressed(Control.FrontendUp)) _selected = (_selected + _items.Count - 1) % _items.Count;
            else if (Game.IsControlJustPressed(Control.FrontendDown)) _selected = (_selected + 1) % _items.Count;
            else if (Game.IsControlJustPressed(Control.FrontendLeft)) item.Move(-1);
            else if (Game.IsControlJustPressed(Control.FrontendRight)) item.Move(1);
            else if (Game.IsControlJustPressed(Control.FrontendAccept))
            {
                item.Accept(this);
                // The handler may rebuild this menu's items; only the index is kept.
                item.RaiseActivated();
            }
        }

        internal void Draw()
        {
            List<string> lines = Host.Current.Menu;
            lines.Add($"{_title} - {_subtitle}");
            for (int i = 0; i < _items.Count; i++) lines.Add((i == _selected ? "> " : "  ") + _items[i].Title + _items[i].State);
        }

        private sealed class NativeSubmenuItem : NativeItem
        {
            private readonly NativeMenu _menu;

            public NativeSubmenuItem(NativeMenu menu) : base($"{menu._title} - {menu._subtitle}", "")
            {
                _menu = menu;
            }

            internal override string State => " >>>";

            internal override void Accept(NativeMenu owner)
            {
                owner.Visible = false;
                _menu.Visible = true;
            }
        }
    }

    public class NativeItem
    {
        public event EventHandler Activated;

        public NativeItem(string title, string description)
        {
            // The description is dropped in this stub, whereas LemonUI keeps it as the item's
            // Description.
            Title = title;
        }

        public string Title { get; set; }

        internal virtual string State => "";

        internal virtual void Move(int direction)
        {
        }

        internal virtual void Accept(NativeMenu owner)
        {
        }

        internal void RaiseActivated()
        {
            Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NativeCheckboxItem : NativeItem
    {
        public event EventHandler CheckboxChanged;

        public NativeCheckboxItem(string title, bool check) : base(title, "")
        {
            Checked = check;
        }

        public bool Checked { get; set; }

        internal override string State => Checked ? " [x]" : " [ ]";

        internal override void Accept(NativeMenu owner)
        {
            Checked = !Checked;
            CheckboxChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NativeListItem<T> : NativeItem
    {
        private readonly T[] _items;

        public event EventHandler ItemChanged;

        public NativeListItem(string title, params T[] items) : base(title, "")
        {
            _items = items;
        }

        public int SelectedIndex { get; set; }

        internal override string State => $" < {_items[SelectedIndex]} >";

        internal override void Move(int direction)
        {
            SelectedIndex = (SelectedIndex + direction + _items.Length) % _items.Length;
            ItemChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NativeSliderItem : NativeItem
    {
        private readonly int _maximum;
        private int _value;

        public event EventHandler ValueChanged;

        public NativeSliderItem(string title, int max, int value) : base(title, "")
        {
            _maximum = max;
            _value = Math.Max(0, Math.Min(value, max));
        }

        /// <summary>
        /// Clamped to 0..max; raises ValueChanged only when the value changes.
        /// </summary>
        public int Value
        {
            get => _value;
            set
            {
                int clamped = Math.Max(0, Math.Min(value, _maximum));
                if (clamped == _value) return;
                _value = clamped;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string State => $" {_value}/{_maximum}";

        internal override void Move(int direction)
        {
            Value += direction;
        }
    }
}

namespace LemonUI.Elements
{
    public sealed class ScaledTexture
    {
        private readonly string _dictionary, _name;

        public ScaledTexture(string dictionary, string name)
        {
            _dictionary = dictionary;
            _name = name;
        }

        public PointF Position { get; set; }
        public SizeF Size { get; set; }
        public float Heading { get; set; }
        public Color Color { get; set; }

        public void Draw()
        {
            // Drawing only records the texture in the host's list for this frame; nothing is
            // rendered.
            Host.Current.Textures.Add(new DrawnTexture(_dictionary, _name, Position, Size, Heading, Color));
        }
    }
}
