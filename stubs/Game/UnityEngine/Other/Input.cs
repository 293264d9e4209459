// Stand-in for UnityEngine's Input and KeyCode: keys are set by the host; Down/Up hold for the one frame after a change.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        private static readonly Dictionary<KeyCode, (bool down, int frame)> keys = new Dictionary<KeyCode, (bool, int)>();

        public static void SetKey(KeyCode key, bool down)
        {
            if (GetKey(key) != down) keys[key] = (down, Time.frameCount);
        }

        public static bool GetKey(KeyCode key) => keys.TryGetValue(key, out var k) && k.down;
        public static bool GetKeyDown(KeyCode key) => Changed(key, true);
        public static bool GetKeyUp(KeyCode key) => Changed(key, false);

        private static bool Changed(KeyCode key, bool down) =>
            keys.TryGetValue(key, out var k) && k.down == down && k.frame == Time.frameCount - 1;
    }

    public enum KeyCode
    {
        None, Backspace = 8, Tab, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
