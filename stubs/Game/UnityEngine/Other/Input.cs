// Stand-in for UnityEngine's Input and KeyCode: keys are set by the host; GetKeyDown holds for the one frame after a press.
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

        private static bool Changed(KeyCode key, bool down) =>
            keys.TryGetValue(key, out var k) && k.down == down && k.frame == Time.frameCount - 1;
    }

    public enum KeyCode
    {
        Space = 32,
        A = 97, C = 99, D, F = 102, H = 104, R = 114, S, V = 118, W, X,
        LeftShift = 304, LeftControl = 306,
        Mouse0 = 323, Mouse1
    }
}
