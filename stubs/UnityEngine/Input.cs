// Stands in for Unity's Input System keyboard (keys found by display name; a key pressed through
// Keyboard.current.Press reads as pressed during the next frame) and TextMeshPro's input field.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal int pressedFrame = -1;

        internal KeyControl(string displayName) => this.displayName = displayName;

        public string displayName { get; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        private readonly Dictionary<string, KeyControl> _keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);
        private readonly List<KeyControl> _pending = new List<KeyControl>();

        private Keyboard()
        {
            // Only letters, digits and these eight keys exist in this stub, so any other display
            // name finds null here, unlike Unity's keyboard, which has every key.
            IEnumerable<string> names = Enumerable.Range('A', 26).Select(c => ((char)c).ToString())
                .Concat(Enumerable.Range(0, 10).Select(d => d.ToString()))
                .Concat(new[] { "Numpad +", "Numpad -", "=", "-", "Page Up", "Page Down", "Up Arrow", "Down Arrow" });
            foreach (string n in names) _keys[n] = new KeyControl(n);
        }

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl numpadPlusKey => _keys["Numpad +"];
        public KeyControl numpadMinusKey => _keys["Numpad -"];

        public KeyControl FindKeyOnCurrentKeyboardLayout(string displayName) =>
            displayName != null && _keys.TryGetValue(displayName, out KeyControl key) ? key : null;

        // Stand-in: the key reads as pressed during the next frame only.
        public void Press(string displayName)
        {
            KeyControl key = FindKeyOnCurrentKeyboardLayout(displayName) ?? throw new ArgumentException("No key named " + displayName);
            lock (_pending) _pending.Add(key);
        }

        internal void BeginFrame()
        {
            lock (_pending)
            {
                foreach (KeyControl key in _pending) key.pressedFrame = Time.frameCount;
                _pending.Clear();
            }
        }
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
