// Stand-in for Unity's player loop: the host steps one frame at a time. A frame runs Start for
// behaviours not yet started, then Update, LateUpdate and OnGUI (through GuiLoop), and at its end
// destroyed objects go (OnDisable, OnDestroy) and Time moves on the real clock.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
    internal static class Frames
    {
        private static readonly List<UnityEngine.Object> s_destroy = new List<UnityEngine.Object>();

        internal static void QueueDestroy(UnityEngine.Object o)
        {
            lock (s_destroy) s_destroy.Add(o);
        }

        // The behaviours that run this frame, in the order their GameObjects were made.
        private static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.components)
                    if (c is MonoBehaviour mb && mb.enabled && mb.awoken && !mb.destroyed) list.Add(mb);
            }
            return list;
        }

        private static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.gameObject is not null && mb.gameObject.activeInHierarchy;

        // One frame.
        internal static void Step()
        {
            Time.BeginFrame();
            Devices.BeginFrame();

            foreach (var mb in Live())
                if (!mb.started && Runs(mb)) { mb.started = true; mb.SendMessageInternal("Start"); }

            var live = Live();
            foreach (var mb in live) if (mb.started && Runs(mb)) mb.SendMessageInternal("Update");
            foreach (var mb in live) if (mb.started && Runs(mb)) mb.SendMessageInternal("LateUpdate");

            var guis = new List<Action>();
            foreach (var mb in Live())
            {
                if (!mb.started || Messages.Find(mb.GetType(), "OnGUI") is null) continue;
                var b = mb;
                guis.Add(() => { if (Runs(b)) b.SendMessageInternal("OnGUI", rethrow: true); });
            }
            GuiLoop.Run(guis);

            EndOfFrame();
            Sound.Advance(Time.unscaledDeltaTime);
        }

        // Destroy takes effect: everything queued during the frame goes now.
        internal static void EndOfFrame()
        {
            while (true)
            {
                UnityEngine.Object[] batch;
                lock (s_destroy)
                {
                    if (s_destroy.Count == 0) return;
                    batch = s_destroy.ToArray();
                    s_destroy.Clear();
                }
                foreach (var o in batch) o.DestroyNow();
            }
        }

        // The game quits: OnApplicationQuit on every behaviour.
        internal static void Quit()
        {
            foreach (var go in GameObject.All.ToArray())
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed) mb.SendMessageInternal("OnApplicationQuit");
        }
    }

    // Finds Unity messages on a behaviour's type: instance, any visibility, no parameters, looking
    // down to the base classes, cached per type.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (s_cache)
            {
                if (s_cache.TryGetValue((type, name), out var found)) return found;
                for (var t = type; t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found is not null) break;
                }
                s_cache[(type, name)] = found;
                return found;
            }
        }
    }
}
