// Stand-in for the Unity engine (Input System): Keyboard.current with the keys the game reads, set by the host.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key { None, Space, Tab, Escape, A, D, S, W, LeftArrow, RightArrow, UpArrow, DownArrow }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, Controls.KeyControl> keys = new Dictionary<Key, Controls.KeyControl>();
        public Controls.KeyControl this[Key key] { get { if (!keys.TryGetValue(key, out var k)) keys[key] = k = new Controls.KeyControl(); return k; } }
        public Controls.KeyControl spaceKey => this[Key.Space];
        public Controls.KeyControl escapeKey => this[Key.Escape];
        public Controls.KeyControl tabKey => this[Key.Tab];
        public Controls.KeyControl aKey => this[Key.A];
        public Controls.KeyControl dKey => this[Key.D];
        public Controls.KeyControl sKey => this[Key.S];
        public Controls.KeyControl wKey => this[Key.W];
        public Controls.KeyControl upArrowKey => this[Key.UpArrow];
        public Controls.KeyControl downArrowKey => this[Key.DownArrow];
        public Controls.KeyControl leftArrowKey => this[Key.LeftArrow];
        public Controls.KeyControl rightArrowKey => this[Key.RightArrow];

        /// <summary>Host: hold or release a key; it takes effect at the next frame.</summary>
        public void SetKey(Key key, bool down) => this[key].hostDown = down;
        internal static void BeginFrame() { foreach (var k in current.keys.Values) k.Latch(); }
        internal static void ResetAll() => current.keys.Clear();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool hostDown;
        bool down, pressed, released;
        internal void Latch() { pressed = hostDown && !down; released = !hostDown && down; down = hostDown; }
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressed;
        public bool wasReleasedThisFrame => released;
    }

    public sealed class KeyControl : ButtonControl { }
}
