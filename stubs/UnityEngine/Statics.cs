// Part of the stand-in of the Unity engine: Time, Screen, Input, Application, Debug, Random, Mathf, enums and attributes.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Timing, screen and platform are fixed here: deltaTime is always 1/30 s, the screen always
    /// 1080 by 1920 and the platform always Android, and acceleration is always zero, unlike Unity,
    /// where these follow the real frame and device.
    /// </summary>
    public enum RuntimePlatform { OSXEditor = 0, WindowsEditor = 7, IPhonePlayer = 8, Android = 11 }

    public enum KeyCode { Escape = 27, E = 101, R = 114 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    public static class Time
    {
        public static float deltaTime => 1f / 30f;
    }

    public static class Screen
    {
        public static int width => 1080;
        public static int height => 1920;
    }

    public static class Input
    {
        public static Vector3 mousePosition => EngineHost.mousePosition;
        public static Vector3 acceleration => Vector3.zero;

        public static bool GetKeyUp(KeyCode key) => EngineHost.keysUp.Contains(key);
        public static bool GetMouseButton(int button) => button == 0 && EngineHost.mouseDown;
        public static bool GetMouseButtonUp(int button) => button == 0 && EngineHost.mouseUp;
    }

    public static class Application
    {
        public static RuntimePlatform platform => RuntimePlatform.Android;
        public static string persistentDataPath => EngineHost.DataFolder;

        public static void Quit() => EngineHost.QuitRequested = true;
        /// <summary>
        /// This only prints the address; Unity opens it.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);

        // the only scene is 0: at the end of the frame every scene object goes and the host's loader runs again
        public static void LoadLevel(int index) => EngineHost.reloadRequested = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message ?? "Null");
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + (message ?? "Null"));
        public static void LogError(object message) => Console.WriteLine("Error: " + (message ?? "Null"));
    }

    public static class Random
    {
        public static int Range(int min, int max) => max <= min ? min : System.Random.Shared.Next(min, max);
        public static int RandomRange(int min, int max) => Range(min, max);
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }
}
