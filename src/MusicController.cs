/*
 * Plays one looping music track at a time, fading out the previous one when Play switches tracks.
 * current names the wanted track and handle its playing instance, and Stop clears both. The volume
 * is built from the focus mute, the music setting of SettingsController when it exists, and
 * MusicVolumeCap. It is pushed to the active handle when a property changes, when a track starts
 * and once per frame.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class MusicController : MonoBehaviour
    {
        public Moona.MSound MenuMusic;
        public float CrossFadeTime = 1f;
        [Tooltip("Seconds left on the turn timer when the tension music starts.")]
        public float TimerWarningTensionStartTime = 10f;

        private Moona.MSound current;
        private Moona.MHandle handle;
        private float musicVolumeCap = 1f;
        private bool applicationFocusMute;

        /// <summary>Upper bound on the music volume (e.g. lowered while a tutorial voice plays), 0 to 1.</summary>
        public float MusicVolumeCap
        {
            get { return musicVolumeCap; }
            set
            {
                musicVolumeCap = Mathf.Clamp01(value);
                applyVolume();
            }
        }

        /// <summary>Silences the music while the application window is minimised.</summary>
        public bool ApplicationFocusMute
        {
            get { return applicationFocusMute; }
            set
            {
                applicationFocusMute = value;
                applyVolume();
            }
        }

        public bool IsPlaying
        {
            get { return handle != null && handle.IsPlaying(); }
        }

        public void PlayMenu()
        {
            Play(MenuMusic);
        }

        /// <summary>Starts a track (looping); the one playing fades out. The same track keeps playing.</summary>
        public void Play(Moona.MSound music)
        {
            // Calling Play with the track already playing leaves it undisturbed. The same track,
            // once it has stopped, is started again.
            if (music != null && music == current && IsPlaying)
            {
                return;
            }
            // The old handle fades over CrossFadeTime while the new track starts at once, so the
            // two overlap. Play(null) just fades out.
            Stop(CrossFadeTime);
            current = music;
            startCurrent();
        }

        public void Stop(float fadeOutTime)
        {
            current = null;
            if (handle != null)
            {
                handle.Stop(fadeOutTime);
                handle = null;
            }
        }

        private void startCurrent()
        {
            handle = current != null ? current.Play2D() : null;
            applyVolume();
        }

        private void Update()
        {
            // Music loops: a track that has played to its end starts again.
            if (current != null && !IsPlaying && current.Length > 0f)
            {
                startCurrent();
            }
            // Applied every frame so a change to the music setting takes effect without any
            // notification reaching this class.
            applyVolume();
        }

        private float targetVolume()
        {
            if (applicationFocusMute)
            {
                return 0f;
            }
            float volume = 1f;
            if (GlobalSingleton<SettingsController>.IsInstantiated)
            {
                volume = GlobalSingleton<SettingsController>.Instance.GetEffectiveVolume(SettingsController.EAudio.Music);
            }
            // Example: a music setting of 0.8 with a cap of 0.5 gives 0.4. The focus mute
            // overrides both with 0.
            return volume * musicVolumeCap;
        }

        private void applyVolume()
        {
            if (handle != null)
            {
                handle.Volume = targetVolume();
            }
        }
    }
}
