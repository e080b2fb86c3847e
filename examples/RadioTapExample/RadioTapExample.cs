// An example mod on the radio: it logs who keys the channel the player is on and how loud they
// were, and on T says a one-second tone on channel 1 (only a host, or a player alone, can).
using System;
using System.Collections.Generic;
using Railroader.Modding;
using UnityEngine;
using UnityEngine.InputSystem;
using VoiceRadio;

namespace RadioTapExample
{
    public sealed class ExampleMod : IModEntryPoint
    {
        internal static IModLogger Log;
        private GameObject _root;

        public void OnModLoad(IModContext context)
        {
            Log = context.Log;
            _root = new GameObject("RadioTapExample");
            _root.AddComponent<ExampleBehaviour>();
            RadioTap.Keyed += Keyed;
            RadioTap.ChannelAudio += Heard;
        }

        public void OnModUnload()
        {
            RadioTap.Keyed -= Keyed;
            RadioTap.ChannelAudio -= Heard;
            UnityEngine.Object.Destroy(_root);
        }

        // Sums of squares and counts for each speaker on the air, from key-up to let-go.
        private readonly Dictionary<string, (double sum, int n)> _on = new Dictionary<string, (double, int)>();

        private void Keyed(string speaker, bool down)
        {
            if (down) { _on[speaker] = (0, 0); Log.Info(speaker + " keyed"); return; }
            if (_on.Remove(speaker, out var heard) && heard.n > 0)
                Log.Info(speaker + " let go; level heard " + Math.Sqrt(heard.sum / heard.n).ToString("0.000"));
        }

        private void Heard(int channel, string speaker, float[] samples, int count)
        {
            if (!_on.TryGetValue(speaker, out var heard)) return;
            for (int i = 0; i < count; i++) heard.sum += samples[i] * samples[i];
            _on[speaker] = (heard.sum, heard.n + count);
        }
    }

    // RadioTap takes calls on the game's main thread: a behaviour's Update runs there.
    public sealed class ExampleBehaviour : MonoBehaviour
    {
        private void Update()
        {
            if (Keyboard.current == null || !Keyboard.current[Key.T].wasPressedThisFrame) return;
            if (!RadioTap.CanTransmitOn(1)) { ExampleMod.Log.Info("can't talk on CH 1 now"); return; }
            var tone = new float[RadioTap.SampleRate];
            for (int i = 0; i < tone.Length; i++) tone[i] = 0.3f * (float)Math.Sin(2 * Math.PI * 880 * i / RadioTap.SampleRate);
            RadioTap.TransmitOn(1, "Tone", tone, tone.Length);
            RadioTap.TransmitEnd("Tone");
            ExampleMod.Log.Info("a tone on CH 1");
        }
    }
}
