// Stands in for the engine's Debug: messages print to the console; lines drawn for the editor are not shown.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { Console.Out.WriteLine("[log] " + message); }
        public static void LogWarning(object message) { Console.Out.WriteLine("[warning] " + message); }
        internal static void LogException(Exception e) { Console.Out.WriteLine("[exception] " + e); }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }
}
