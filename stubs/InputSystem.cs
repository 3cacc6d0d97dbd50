// Stand-in for Unity's Input System package (UnityEngine.InputSystem): a keyboard whose keys the
// host presses for one frame. Keyboard.current is null until the host makes one.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        internal static readonly List<KeyControl> Pressed = new();
        public bool wasPressedThisFrame { get; private set; }

        // Held down for the next frame, then let go when that frame ends.
        public void Press()
        {
            wasPressedThisFrame = true;
            Pressed.Add(this);
        }
        internal static void ReleaseAll()
        {
            foreach (var k in Pressed) k.wasPressedThisFrame = false;
            Pressed.Clear();
        }
    }

    public sealed class Keyboard
    {
        private static Keyboard _current;
        public static Keyboard current
        {
            get => _current;
            set
            {
                if (_current == null) PlayerLoop.FrameEnded += KeyControl.ReleaseAll;
                _current = value;
            }
        }
        public KeyControl upArrowKey { get; } = new();
        public KeyControl downArrowKey { get; } = new();
        public KeyControl leftArrowKey { get; } = new();
        public KeyControl rightArrowKey { get; } = new();
        public KeyControl pageUpKey { get; } = new();
        public KeyControl pageDownKey { get; } = new();
        public KeyControl backspaceKey { get; } = new();
        public KeyControl enterKey { get; } = new();
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.UIBehaviour { }
}
