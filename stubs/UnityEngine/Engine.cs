// Stand-in for Unity's engine-wide statics: Time (on the real clock, moved by StandIn.Frames),
// Application, Debug (to the console), Screen (1280x720), Camera, LayerMask, Random and Resources.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static float s_unscaledTime, s_unscaledDeltaTime;
        private static int s_frameCount;

        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static int frameCount => s_frameCount;

        // A new frame starts: the frame's time is read once from the real clock.
        internal static void BeginFrame()
        {
            float now = (float)s_clock.Elapsed.TotalSeconds;
            s_unscaledDeltaTime = s_frameCount == 0 ? 0f : now - s_unscaledTime;
            s_unscaledTime = now;
            s_frameCount++;
        }
    }

    public static class Application
    {
        private static string s_persistentDataPath;

        // The host sets these; the defaults suit a run with no host.
        internal static string Version = "1.0";
        internal static bool Focused = true;
        internal static readonly List<string> OpenedUrls = new List<string>();

        public static string version => Version;
        public static bool isFocused => Focused;

        public static string persistentDataPath
        {
            get
            {
                if (s_persistentDataPath is null)
                {
                    s_persistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UnityStandIn", "persistent");
                    System.IO.Directory.CreateDirectory(s_persistentDataPath);
                }
                return s_persistentDataPath;
            }
        }

        internal static void SetPersistentDataPath(string path) => s_persistentDataPath = path;

        // Opening a page is only noted, and told on the console.
        public static void OpenURL(string url)
        {
            lock (OpenedUrls) OpenedUrls.Add(url);
            Console.WriteLine("[Application] OpenURL " + url);
        }
    }

    internal enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        // Every line logged, so the host can print them as they come.
        internal static event Action<LogType, string> Logged;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        internal static void LogException(Exception exception) => Write(LogType.Exception, exception);

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            var handler = Logged;
            if (handler is not null) handler(type, text);
            else (type == LogType.Log ? Console.Out : Console.Error).WriteLine(type == LogType.Log ? text : type + ": " + text);
        }
    }

    public static class Screen
    {
        internal static int Width = 1280, Height = 720;

        public static int width => Width;
        public static int height => Height;
    }

    public sealed class Camera : Behaviour
    {
        private Camera() { }

        internal float fieldOfView = 60f;

        // The first enabled camera on an active object.
        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.All)
                    if (!go.destroyed && go.activeInHierarchy)
                        foreach (var c in go.components)
                            if (c is Camera cam && cam.enabled && !cam.destroyed) return cam;
                return null;
            }
        }

        // A perspective projection onto the screen: pixels from the bottom left, z the depth.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float h = Screen.height, w = Screen.width;
            float f = (h * 0.5f) / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            if (Math.Abs(local.z) < 1e-6f) return new Vector3(w * 0.5f, h * 0.5f, local.z);
            return new Vector3(w * 0.5f + local.x * f / local.z, h * 0.5f + local.y * f / local.z, local.z);
        }
    }

    public struct LayerMask
    {
        private static readonly string[] s_builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        public static int NameToLayer(string layerName) => layerName is null ? -1 : Array.IndexOf(s_builtIn, layerName);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        // The upper bound is left out for ints, as in Unity.
        public static int Range(int minInclusive, int maxExclusive)
        {
            lock (s_random) return maxExclusive <= minInclusive ? minInclusive : s_random.Next(minInclusive, maxExclusive);
        }
    }

    public static class Resources
    {
        // Every loaded object of the kind, assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>();
    }
}
