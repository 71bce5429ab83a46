/*
 * A global singleton that holds the client's audio, caption, cursor and card-filter settings in
 * PlayerPrefs, each under a fixed key. Audio settings are per channel: the key is a prefix plus
 * the EAudio name, for example "Volume_Music". Each audio setter checks the channel, stores the
 * value and then raises AudioChanged. GetEffectiveVolume combines the Master channel with the
 * asked one. Nothing reaches disk until Save is called.
 */
using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Values are read from PlayerPrefs when first asked for; setters change the value at once and
    /// write it to PlayerPrefs, and Save flushes PlayerPrefs to disk.
    /// </summary>
    public class SettingsController : GlobalSingleton<SettingsController>
    {
        public enum EAudio
        {
            Master,
            Music,
            Effects,
            Voice,
            Ambient,
            /// <summary>
            /// Count is not a channel: it bounds the loops and the isChannel range check.
            /// </summary>
            Count
        }

        /// <summary>
        /// Flags may be combined; All is 1|2|4 = 7, and it is the default for both card filters.
        /// </summary>
        [Flags]
        public enum FilterShowCardsMisc
        {
            Regular = 1 << 0,
            Wild = 1 << 1,
            Prestige = 1 << 2,
            All = Regular | Wild | Prestige
        }

        public enum FilterView
        {
            Default,
            Combined
        }

        public enum MouseCursorMode
        {
            Game,
            System
        }

        private const string VolumeKeyPrefix = "Volume_";
        private const string MuteKeyPrefix = "Mute_";
        private const string ClosedCaptionKey = "ClosedCaption";
        private const string MouseCursorModeKey = "MouseCursorMode";
        private const string EditorShowCardsKey = "EditorShowCards";
        private const string CollectionShowCardsKey = "CollectionShowCards";
        private const string EditorSlugModeKey = "EditorSlugMode";
        private const string EditorCollectionSlugModeKey = "EditorCollectionSlugMode";
        private const string HistogramVisibleKey = "HistogramVisible";

        /// <summary>
        /// One default per channel in EAudio order (Master, Music, Effects, Voice, Ambient), so the
        /// array must keep exactly Count entries and be indexed by the channel value.
        /// </summary>
        private static readonly float[] defaultVolumes = { 1f, 0.7f, 1f, 1f, 0.8f };

        /// <summary>Raised after a volume or mute changes, with the channel.</summary>
        public event Action<EAudio> AudioChanged;

        public static string GetAudioSliderName(EAudio audio)
        {
            // The enum name is appended, so EAudio.Music gives "Options_Audio_Music".
            return "Options_Audio_" + audio;
        }

        public float GetVolume(EAudio audio)
        {
            // This check also keeps defaultVolumes from being indexed with Count or another
            // out-of-range value.
            if (!isChannel(audio))
            {
                return 0f;
            }
            // A stored value is clamped on read too, so a prefs entry of 1.4 reads as 1; a missing
            // key gives the channel default, for example 0.7 for Music.
            return Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKeyPrefix + audio, defaultVolumes[(int)audio]));
        }

        public void SetVolume(EAudio audio, float volume)
        {
            // A bad channel stores nothing and raises no AudioChanged.
            if (!XDebug.Verify(isChannel(audio)))
            {
                return;
            }
            // The value is clamped before it is stored, so -0.2 is saved as 0.
            PlayerPrefs.SetFloat(VolumeKeyPrefix + audio, Mathf.Clamp01(volume));
            raiseAudioChanged(audio);
        }

        public bool GetMute(EAudio audio)
        {
            // An absent key means unmuted, and an invalid channel always reads as unmuted.
            return isChannel(audio) && PlayerPrefs.GetInt(MuteKeyPrefix + audio, 0) != 0;
        }

        public void SetMute(EAudio audio, bool mute)
        {
            if (!XDebug.Verify(isChannel(audio)))
            {
                return;
            }
            PlayerPrefs.SetInt(MuteKeyPrefix + audio, mute ? 1 : 0);
            raiseAudioChanged(audio);
        }

        /// <summary>The volume a channel plays at: its own times Master, 0 when either is muted.</summary>
        public float GetEffectiveVolume(EAudio audio)
        {
            // A muted Master silences every channel, whatever the channel's own mute says.
            if (GetMute(EAudio.Master) || GetMute(audio))
            {
                return 0f;
            }
            // Master is not multiplied by itself; for example, Master 0.5 with Music 0.7 gives 0.5
            // × 0.7 = 0.35 for Music and 0.5 for Master.
            return audio == EAudio.Master ? GetVolume(EAudio.Master) : GetVolume(EAudio.Master) * GetVolume(audio);
        }

        public void RestoreVolumeDefaults()
        {
            // Deleting both keys makes the getters fall back to defaultVolumes and unmuted; the
            // event is raised once per channel so listeners re-read each one.
            for (int i = 0; i < (int)EAudio.Count; i++)
            {
                EAudio audio = (EAudio)i;
                PlayerPrefs.DeleteKey(VolumeKeyPrefix + audio);
                PlayerPrefs.DeleteKey(MuteKeyPrefix + audio);
                raiseAudioChanged(audio);
            }
        }

        public bool ClosedCaption
        {
            get { return PlayerPrefs.GetInt(ClosedCaptionKey, 0) != 0; }
            set { PlayerPrefs.SetInt(ClosedCaptionKey, value ? 1 : 0); }
        }

        public MouseCursorMode GetMouseCursorMode()
        {
            // A stored number that is not a MouseCursorMode member, such as 5, reads as Game.
            int value = PlayerPrefs.GetInt(MouseCursorModeKey, (int)MouseCursorMode.Game);
            return Enum.IsDefined(typeof(MouseCursorMode), value) ? (MouseCursorMode)value : MouseCursorMode.Game;
        }

        public void SetMouseCursorMode(MouseCursorMode mode)
        {
            // An undefined mode is rejected here, so the getter's fallback only meets values
            // written outside this setter.
            if (!XDebug.Verify(Enum.IsDefined(typeof(MouseCursorMode), mode)))
            {
                return;
            }
            PlayerPrefs.SetInt(MouseCursorModeKey, (int)mode);
        }

        public FilterShowCardsMisc EditorShowCards
        {
            // The stored int is cast back without a check, so any bit pattern written earlier
            // comes back as it is.
            get { return (FilterShowCardsMisc)PlayerPrefs.GetInt(EditorShowCardsKey, (int)FilterShowCardsMisc.All); }
            set { PlayerPrefs.SetInt(EditorShowCardsKey, (int)value); }
        }

        public FilterShowCardsMisc CollectionShowCards
        {
            get { return (FilterShowCardsMisc)PlayerPrefs.GetInt(CollectionShowCardsKey, (int)FilterShowCardsMisc.All); }
            set { PlayerPrefs.SetInt(CollectionShowCardsKey, (int)value); }
        }

        /// <summary>Whether the deck editor's collection shows slugs instead of cards.</summary>
        public bool EditorSlugMode
        {
            get { return PlayerPrefs.GetInt(EditorSlugModeKey, 0) != 0; }
            set { PlayerPrefs.SetInt(EditorSlugModeKey, value ? 1 : 0); }
        }

        /// <summary>The same choice for the vertical deck editor.</summary>
        public bool EditorCollectionSlugMode
        {
            get { return PlayerPrefs.GetInt(EditorCollectionSlugModeKey, 0) != 0; }
            set { PlayerPrefs.SetInt(EditorCollectionSlugModeKey, value ? 1 : 0); }
        }

        public bool HistogramVisible
        {
            // Unlike the other toggles, the histogram defaults to visible (1).
            get { return PlayerPrefs.GetInt(HistogramVisibleKey, 1) != 0; }
            set { PlayerPrefs.SetInt(HistogramVisibleKey, value ? 1 : 0); }
        }

        public void Save()
        {
            // The setters change PlayerPrefs in memory; calling this writes them to disk.
            PlayerPrefs.Save();
        }

        private static bool isChannel(EAudio audio)
        {
            // This relies on the channels being numbered from Master up to Count with no gaps.
            return audio >= EAudio.Master && audio < EAudio.Count;
        }

        private void raiseAudioChanged(EAudio audio)
        {
            // The delegate is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave a null to invoke.
            Action<EAudio> handler = AudioChanged;
            if (handler != null)
            {
                handler(audio);
            }
        }
    }
}
