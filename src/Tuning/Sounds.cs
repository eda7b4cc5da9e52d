using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;
using Chassis.Api;

namespace Rollin.Tuning
{
    /// <summary>
    /// The wheelchair's horn sound, built from an embedded PCM resource and
    /// registered with Chassis.
    /// </summary>
    internal static class Sounds
    {
        /// <summary>Sample rate of the embedded 16-bit mono PCM files.</summary>
        private const int Rate = 22050;
        /// <summary>
        /// Keyed by resource name with ordinal comparison; a name differing only in case is a
        /// separate entry.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _clips = new(StringComparer.Ordinal);
        /// <summary>
        /// Names whose resource was missing or failed to read; Get returns null for them without
        /// trying again.
        /// </summary>
        private static readonly HashSet<string> _failed = new(StringComparer.Ordinal);

        /// <summary>The id the bicycle horn is registered under.</summary>
        internal const string BicycleHorn = "rollin_bicycle";

        /// <summary>Registers the horn sound with Chassis; nothing is registered when
        /// the clip cannot be built.</summary>
        internal static void RegisterHorns()
        {
            // Null here means the resource was missing or unreadable, already logged by Get.
            AudioClip bicycle = Get("bicycle");
            if (bicycle == null)
                return;

            ChassisApi.RegisterSound(BicycleHorn, bicycle);
            Core.Log.Msg($"[Sounds] '{BicycleHorn}' registered with Chassis, {bicycle.length:F2} s.");
        }

        /// <summary>The AudioClip for an embedded .pcm, or null if it cannot be built.
        /// Null forever once any read fails, so a missing file logs once.</summary>
        internal static AudioClip Get(string name)
        {
            // A cached clip that Unity has destroyed compares equal to null, so it is rebuilt
            // instead of returned.
            if (_clips.TryGetValue(name, out AudioClip cached) && cached != null)
                return cached;
            if (_failed.Contains(name))
                return null;

            string resource = $"Rollin.Assets.sounds.{name}.pcm";
            try
            {
                byte[] raw;
                using (Stream s = typeof(Sounds).Assembly.GetManifestResourceStream(resource))
                {
                    if (s == null)
                    {
                        Core.Log.Error(
                            $"[Sounds] embedded sound '{resource}' is missing - that sound stays silent.");
                        _failed.Add(name);
                        return null;
                    }

                    using MemoryStream ms = new();
                    s.CopyTo(ms);
                    raw = ms.ToArray();
                }

                // 16-bit mono little-endian -> float, the way AudioClip.SetData wants them
                int count = raw.Length / 2;
                float[] samples = new float[count];
                for (int i = 0; i < count; i++)
                    samples[i] = BitConverter.ToInt16(raw, i * 2) / 32768f;

                // Length is in samples per channel; at 22050 Hz, 44100 bytes give 22050 samples, a
                // one-second clip.
                AudioClip clip = AudioClip.Create($"rollin_{name}", count, channels: 1, Rate, stream: false);
                clip.SetData(samples, 0);
                // Keeps the clip alive through unused-asset unloads while only this cache holds
                // it.
                clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                _clips[name] = clip;
                return clip;
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Sounds] reading '{name}' failed - that sound stays silent: {e}");
                _failed.Add(name);
                return null;
            }
        }
    }
}
