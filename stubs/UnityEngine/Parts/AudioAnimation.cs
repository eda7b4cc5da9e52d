// Stand-in for UnityEngine's AudioSource, AudioClip, Animator, AnimationCurve, Keyframe and ParticleSystem
// (the engine is not available here). They hold what is set on them; nothing is heard or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones { Head = 10, LastBone = 55 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public class AudioBehaviour : Behaviour { }

    public class AudioSource : AudioBehaviour
    {
        public bool playOnAwake { get; set; } = true;
        [NonSerialized] private bool _playing;

        public bool isPlaying => _playing && enabled && gameObject.activeInHierarchy;
        public void Play() => _playing = true;
        public void Stop() => _playing = false;
    }

    public class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        // Seconds: samples per channel / frequency.
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        // lengthSamples counts samples per channel.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[Math.Max(0, lengthSamples * channels)] };

        // offsetSamples counts samples per channel from the start of the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && start + i < _data.Length; i++) _data[start + i] = data[i];
            return true;
        }
    }

    public class Animator : Behaviour
    {
        // Indexed by HumanBodyBones; an array so Instantiate points the copy's bones into the copy.
        private Transform[] _bones = new Transform[(int)HumanBodyBones.LastBone];

        // True for a humanoid rig; SetBoneTransform makes the rig humanoid.
        public bool isHuman { get; set; }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            int i = (int)humanBoneId;
            return isHuman && i >= 0 && i < _bones.Length ? _bones[i] : null;
        }

        // Stand-in control: the game's rig names which transform is which bone.
        public void SetBoneTransform(HumanBodyBones bone, Transform t)
        {
            _bones[(int)bone] = t;
            isHuman = true;
        }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }

        public float time { get; set; }
        public float value { get; set; }
    }

    public class AnimationCurve
    {
        private List<Keyframe> _keys = new List<Keyframe>();

        // Returns the new key's index, or -1 when a key already sits at that time.
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < _keys.Count && _keys[i].time < key.time) i++;
            if (i < _keys.Count && _keys[i].time == key.time) return -1;
            _keys.Insert(i, key);
            return i;
        }

        // Straight lines between keys; the end keys' values outside their range.
        public float Evaluate(float time)
        {
            if (_keys.Count == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Count; i++)
            {
                Keyframe a = _keys[i - 1], b = _keys[i];
                if (time <= b.time) return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
            }
            return _keys[_keys.Count - 1].value;
        }
    }

    public class ParticleSystem : Component
    {
        // Stand-in: how long live particles take to die out after StopEmitting, and how many a running system shows.
        public float standInLifetime = 2f;
        public int standInParticles = 20;

        [NonSerialized] private bool _playing, _emitting;
        [NonSerialized] private float _stoppedAt;

        public bool isEmitting => _playing && _emitting;
        // Stays true after StopEmitting while the live particles die out.
        public bool isPlaying => _playing && (_emitting || Time.time - _stoppedAt < standInLifetime);

        public int particleCount
        {
            get
            {
                if (isEmitting) return standInParticles;
                if (!isPlaying) return 0;
                return (int)MathF.Ceiling(standInParticles * (1f - (Time.time - _stoppedAt) / standInLifetime));
            }
        }

        // Every caller passes withChildren = true: this system and those below it.
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) { ps._playing = true; ps._emitting = true; }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._playing = false;
                else if (ps.isEmitting) ps._stoppedAt = Time.time;
                ps._emitting = false;
            }
        }
    }
}
