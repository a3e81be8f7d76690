// Stands in for the engine's VR settings and head tracking: there is no headset; the settings keep their values.
namespace UnityEngine.VR
{
    public static class VRSettings
    {
        public static bool enabled { get; set; }
        public static void LoadDeviceByName(string deviceName) { }
    }

    public static class InputTracking
    {
        public static void Recenter() { }
    }
}
