// Stands in for the engine's Input: the keys the user holds and the mouse moves, from the player's commands.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly Dictionary<KeyCode, float> held = new Dictionary<KeyCode, float>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static float mouseX, mouseY, mouseUntil = -1f, mouseFrom;

        internal static void Hold(KeyCode key, float seconds) { held[key] = Player.time + seconds; }

        internal static void Move(float dx, float dy, float seconds)
        {
            mouseX = dx; mouseY = dy; mouseFrom = Player.time; mouseUntil = Player.time + seconds;
        }

        internal static void NextFrame()
        {
            down.Clear();
            foreach (KeyValuePair<KeyCode, float> k in held)
                if (Player.time <= k.Value + 0.0001f) down.Add(k.Key);
        }

        internal static void Clear() { held.Clear(); down.Clear(); mouseUntil = -1f; }

        public static bool GetKey(KeyCode key) { return down.Contains(key); }

        // "Mouse X"/"Mouse Y": the move per frame during a mouse command; "Horizontal"/"Vertical": arrows or WASD.
        public static float GetAxis(string axisName)
        {
            bool moving = Player.time > mouseFrom && Player.time <= mouseUntil + 0.0001f;
            switch (axisName) {
                case "Mouse X": return moving ? mouseX : 0f;
                case "Mouse Y": return moving ? mouseY : 0f;
                // Jumps straight to -1, 0 or 1, as GetAxisRaw does, while Unity's default
                // Horizontal and Vertical axes ease toward the value over several frames.
                case "Horizontal": return Axis(KeyCode.RightArrow, KeyCode.D) - Axis(KeyCode.LeftArrow, KeyCode.A);
                case "Vertical": return Axis(KeyCode.UpArrow, KeyCode.W) - Axis(KeyCode.DownArrow, KeyCode.S);
            }
            // An axis name that is not known gives 0 here, while Unity throws an ArgumentException
            // for an axis that is not set up.
            return 0f;
        }

        static float Axis(KeyCode a, KeyCode b) { return GetKey(a) || GetKey(b) ? 1f : 0f; }
    }
}
