// Stand-in for the Unity engine: audio sources that keep their state and report each sound to the host.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>A blank placeholder clip: a name and a length, no samples.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = frequency > 0 ? lengthSamples / (float)frequency : 0f };
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public static class AudioListener
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, ignoreListenerPause, playOnAwake;
        public AudioRolloffMode rolloffMode;
        [NonSerialized] private bool playing, paused;
        [NonSerialized] private float playedBefore, resumedAt;

        private float Elapsed => playedBefore + (paused ? 0f : Time.unscaledTime - resumedAt);

        public bool isPlaying => playing && !paused && clip != null && (loop || Elapsed < clip.length) &&
                                 (ignoreListenerPause || !AudioListener.pause);

        public void Play()
        {
            playing = true;
            paused = false;
            playedBefore = 0f;
            resumedAt = Time.unscaledTime;
            Engine.ReportSound("♪ " + gameObject.name + ": " + (clip == null ? "(нет клипа)" : clip.name) +
                               (loop ? " (loop)" : "") + " at " + transform.position);
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            if (oneShot == null) return;
            Engine.ReportSound("♪ " + gameObject.name + ": " + oneShot.name + " (once, volume " +
                               (volume * volumeScale).ToString("0.00") + ") at " + transform.position +
                               (AudioListener.pause && !ignoreListenerPause ? " (paused)" : ""));
        }

        public void Stop()
        {
            playing = false;
            paused = false;
        }

        public void Pause()
        {
            if (!playing || paused) return;
            playedBefore = Elapsed;
            paused = true;
        }

        public void UnPause()
        {
            if (!playing || !paused) return;
            paused = false;
            resumedAt = Time.unscaledTime;
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>The namespace the game imports; nothing of it is called.</summary>
    internal static class AudioNamespace { }
}
