// Stand-in for the Unity engine (Input System): Keyboard.current with the keys the game reads, set by the host.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key { Space, Tab, Escape, A, D, S, W, LeftArrow, RightArrow, UpArrow, DownArrow }

    public sealed class Keyboard
    {
        /// <summary>
        /// Keyboard.current is a fixed instance here and is never null, whereas in Unity's Input
        /// System it is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, Controls.ButtonControl> keys = new Dictionary<Key, Controls.ButtonControl>();
        public Controls.ButtonControl this[Key key] { get { if (!keys.TryGetValue(key, out var k)) keys[key] = k = new Controls.ButtonControl(); return k; } }
        public Controls.ButtonControl spaceKey => this[Key.Space];
        public Controls.ButtonControl escapeKey => this[Key.Escape];
        public Controls.ButtonControl tabKey => this[Key.Tab];
        public Controls.ButtonControl aKey => this[Key.A];
        public Controls.ButtonControl dKey => this[Key.D];
        public Controls.ButtonControl sKey => this[Key.S];
        public Controls.ButtonControl wKey => this[Key.W];
        public Controls.ButtonControl upArrowKey => this[Key.UpArrow];
        public Controls.ButtonControl downArrowKey => this[Key.DownArrow];
        public Controls.ButtonControl leftArrowKey => this[Key.LeftArrow];
        public Controls.ButtonControl rightArrowKey => this[Key.RightArrow];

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
        bool down, pressed;
        internal void Latch() { pressed = hostDown && !down; down = hostDown; }
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressed;
    }
}
