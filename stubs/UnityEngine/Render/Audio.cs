// Stand-in for UnityEngine.AudioSource, AudioBehaviour and AudioClip (Unity engine API): they hold the values set on them; no sound plays.
using System;

namespace UnityEngine
{
    public class AudioBehaviour : Behaviour
    {
    }

    public sealed class AudioClip : Object
    {
        public AudioClip()
        {
        }

        private AudioClip(AudioClip source)
        {
            samples = source.samples;
            channels = source.channels;
            frequency = source.frequency;
        }

        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            return clip;
        }
    }

    public sealed class AudioSource : AudioBehaviour
    {
        private float playTime;

        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool mute { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public float spatialBlend { get; set; }
        [field: SerializeField] public int priority { get; set; } = 128;

        // Nothing plays, so a source is never playing.
        public bool isPlaying => false;

        public float time
        {
            get { return playTime; }
            set { playTime = clip != null ? Mathf.Clamp(value, 0f, clip.length) : 0f; }
        }

        public void Play()
        {
            playTime = 0f;
        }

        public void Play(ulong delay)
        {
            playTime = 0f;
        }

        /// <summary>
        /// The delay is ignored in this stub and only the play time is reset, unlike Unity, which
        /// starts playback after delay seconds.
        /// </summary>
        public void PlayDelayed(float delay)
        {
            playTime = 0f;
        }

        /// <summary>
        /// Plays and records nothing in this stub, unlike Unity, which plays the clip over this
        /// source.
        /// </summary>
        public void PlayOneShot(AudioClip clip)
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        public void Stop()
        {
            playTime = 0f;
        }

        public void Pause()
        {
        }

        public void UnPause()
        {
        }
    }
}
