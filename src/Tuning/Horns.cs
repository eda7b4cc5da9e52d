using Chassis.Api;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rollin.Tuning
{
    // == Chassis-side horn sounds ==
    //
    // Tones synthesized at load into short mono PCM clips, one AudioClip per sound, each registered with Chassis under its name.
    internal static class Horns
    {
        internal static readonly List<Horn> All = new List<Horn>
        {
            new Horn { Name = "rollin_clown", Label = "Clown Horn", Make = Clown },
            new Horn { Name = "rollin_duck",  Label = "Rubber Duck", Make = Duck },
            new Horn { Name = "rollin_train", Label = "Freight Train", Make = Train },
            new Horn { Name = "rollin_charge", Label = "Charge!", Make = Charge },
            new Horn { Name = "rollin_cucaracha", Label = "La Cucaracha", Make = Cucaracha },
        };

        internal sealed class Horn
        {
            internal string Name;       // the registered sound's id
            internal string Label;
            internal Func<float[]> Make;
        }

        private const int Rate = 44100;
        private const float G4 = 392f, C5 = 523.25f, D5 = 587.33f, E5 = 659.25f, F5 = 698.46f, G5 = 783.99f, A5 = 880f;

        internal static void RegisterAll()
        {
            foreach (Horn h in All)
            {
                try
                {
                    float[] s = h.Make();
                    // One channel at Rate samples per second, not streamed; the sample count is
                    // the buffer length.
                    var clip = AudioClip.Create(h.Name, s.Length, 1, Rate, false);
                    clip.SetData(s, 0);
                    // Keeps Unity from unloading the clip while nothing references it.
                    clip.hideFlags = HideFlags.DontUnloadUnusedAsset; // nothing references it until the first Play
                    ChassisApi.RegisterSound(h.Name, clip);
                    Core.Log.Msg("[Horns] '" + h.Name + "' made, " + (s.Length / (float)Rate).ToString("F2") + " s.");
                }
                catch (Exception e)
                {
                    Core.Log.Error("[Horns] making '" + h.Name + "' failed - that horn is missing: " + e);
                }
            }
        }

        /// <summary>
        /// Seconds to samples, truncated: 0.75 s is 33075 samples.
        /// </summary>
        private static float[] Buffer(float seconds) => new float[(int)(seconds * Rate)];

        // A note that bends from one pitch to another, with a short fade in and out: `wave` is a function of the phase in turns,
        // wave(p) for one period from p = 0 to 1.
        private static void Tone(float[] buf, float at, float length, float fromHz, float toHz, Func<float, float> wave, float gain)
        {
            int start = (int)(at * Rate);
            int n = (int)(length * Rate);
            double phase = 0;
            // Notes running past the end of the buffer are cut off there instead of writing out of
            // range.
            for (int i = 0; i < n && start + i < buf.Length; i++)
            {
                float x = i / (float)n;
                float f = Mathf.Lerp(fromHz, toHz, x);
                // Phase accumulates the frequency per sample, so a pitch bend stays continuous
                // instead of jumping.
                phase += f / Rate;
                // Fades in over 10 ms and out over 30 ms to avoid clicks: at 44100 Hz that is 441
                // and 1323 samples.
                float env = Mathf.Min(1f, i / (Rate * 0.01f)) * Mathf.Min(1f, (n - i) / (float)(Rate * 0.03f));
                // Tones add into the buffer, so overlapping notes mix; Clip keeps the sum in
                // -1..1.
                buf[start + i] += wave((float)(phase - Math.Floor(phase))) * env * gain;
            }
        }

        private static float Saw(float p) => 2f * p - 1f;
        private static float Square(float p) => p < 0.5f ? 0.8f : -0.8f;
        private static float Sine(float p) => Mathf.Sin(p * Mathf.PI * 2f);

        private static float[] Clip(float[] buf)
        {
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] = Mathf.Clamp(buf[i], -1f, 1f);
            }
            return buf;
        }

        private static float[] Clown()
        {
            float[] s = Buffer(0.75f);
            Tone(s, 0f, 0.28f, 420f, 360f, Saw, 0.45f);
            Tone(s, 0f, 0.28f, 840f, 720f, Square, 0.12f);
            Tone(s, 0.38f, 0.32f, 400f, 330f, Saw, 0.45f);
            Tone(s, 0.38f, 0.32f, 800f, 660f, Square, 0.12f);
            return Clip(s);
        }

        private static float[] Duck()
        {
            float[] s = Buffer(0.5f);
            Tone(s, 0f, 0.18f, 900f, 1500f, Square, 0.35f);   // "wee"
            Tone(s, 0.22f, 0.22f, 1400f, 800f, Square, 0.35f); // "wah"
            return Clip(s);
        }

        private static float[] Train()
        {
            float[] s = Buffer(1.4f);
            foreach (float k in new[] { 277f, 349f, 415f, 523f }) // about C#4 F4 G#4 C5 - a horn's chord
            {
                Tone(s, 0f, 1.4f, k, k * 0.995f, Saw, 0.16f);
                Tone(s, 0f, 1.4f, k * 1.004f, k, Saw, 0.12f); // doubled, a fraction apart: the beating is the horn's
            }
            return Clip(s);
        }

        private static float[] Melody(float beat, (float hz, float beats)[] notes, Func<float, float> wave, float gain)
        {
            float total = 0f;
            foreach ((float _, float b) in notes)
            {
                total += b * beat;
            }
            // 50 ms of room at the end so the last note's fade is not cut off.
            float[] s = Buffer(total + 0.05f);
            float at = 0f;
            foreach ((float hz, float b) in notes)
            {
                // A frequency of 0 is a rest: time passes but nothing sounds.
                if (hz > 0f)
                {
                    // Each note sounds 90% of its length, leaving a short gap between repeated
                    // pitches.
                    Tone(s, at, b * beat * 0.9f, hz, hz, wave, gain);
                }
                at += b * beat;
            }
            return Clip(s);
        }

        private static float[] Charge()
        {
            // Bugle Call - The Charge, the opening fanfare
            return Melody(0.13f,
                new[] { (G4, 1f), (C5, 1f), (E5, 1f), (G5, 2f), (E5, 1f), (G5, 4f) },
                Square, 0.30f);
        }

        private static float[] Cucaracha()
        {
            // La Cucaracha - the old Mexican march tune, the bugle figure of its first two bars
            return Melody(0.11f,
                new[] { (C5, 1f), (C5, 1f), (C5, 1f), (F5, 3f), (A5, 2f), (0f, 1f), (C5, 1f), (C5, 1f), (C5, 1f), (F5, 3f), (A5, 2f), (0f, 1f), (F5, 2f), (F5, 1f), (E5, 1f), (E5, 1f), (D5, 1f), (D5, 1f), (C5, 4f) },
                Square, 0.28f);
        }
    }
}
