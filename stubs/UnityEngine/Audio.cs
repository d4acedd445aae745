// Stand-in for the Unity engine's audio (UnityEngine.AudioClip, AudioSource, AudioLowPassFilter):
// clips keep their samples and sources keep their settings; there is no device to play them.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();

        public int samples { get; private init; }
        public int channels { get; private init; }
        public int frequency { get; private init; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        /// <summary>Refuses more samples than the clip holds.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if ((long)offsetSamples * channels + data.Length > _data.Length)
                throw new ArgumentException($"AudioClip '{name}': data too long to fit.");
            data.CopyTo(_data, offsetSamples * channels);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;

        /// <summary>A source on an inactive object is silent, and a clip not looped ends.</summary>
        public bool isPlaying => _playing && clip != null && enabled && gameObject.activeInHierarchy
            && (loop || Time.unscaledTime - _startedAt < clip.length / pitch);

        public void Play()
        {
            _playing = true;
            _startedAt = Time.unscaledTime;
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}
