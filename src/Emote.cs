/*
 * Shows a player's emotes as text or as a spawned animation through Player.Emote, styled from the
 * player's portrait data. Perform takes an emote class number: below 12 it uses a built-in class
 * whose localization key the portrait may override, and from 12 up it goes to PerformExtended.
 * PerformExtended reads an entry of the player's emote list, whose EmoteData can override font,
 * colors, linger time and content. Init must run before Perform, because Player is required and
 * Parent is where animations are instantiated. Each successful emote prunes MessageThrottle and
 * then appends the current UTC time to it.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class Emote : MonoBehaviour
    {
        /// <summary>
        /// Pairs a localization key suffix with the emote class it produces; the list position of
        /// each entry also matters, see EmoteClasses.
        /// </summary>
        [Serializable]
        public class EmoteInfo
        {
            public string Key;
            public EmoteClass Class;

            public EmoteInfo(string key, EmoteClass emoteClass)
            {
                Key = key;
                Class = emoteClass;
            }
        }

        public Text EmoteText;
        public Image Background;
        public Graphic Outline;

        public LerpToggleCanvasGroup LerpToggle;

        public Color32 DefaultBackgroundColor = new Color32(0, 15, 28, 234);
        /// <summary>
        /// Default for both paths; PerformExtended replaces it only when the emote's Linger exceeds
        /// 0.1.
        /// </summary>
        public float DisplayTime = 2f;
        public float FadeTime = 1f;

        /// <summary>
        /// Captured in Awake before any portrait override; stays 0 when EmoteText is missing at
        /// Awake, and InitialFont then stays null.
        /// </summary>
        public int InitialFontSize
        {
            get;
            private set;
        }

        public Font InitialFont
        {
            get;
            private set;
        }

        public Player Player
        {
            get;
            set;
        }

        public bool Muted
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the animation spawned most recently by PerformExtended, which destroys the
        /// previous one before creating the next, so this component keeps at most one alive.
        /// </summary>
        public GameObject Anim
        {
            get;
            set;
        }

        public Transform Parent
        {
            get;
            set;
        }

        /// <summary>
        /// NonSerialized keeps Unity from saving or restoring the list, so every instance starts
        /// with an empty one.
        /// </summary>
        [NonSerialized] private List<DateTime> messageThrottle = new List<DateTime>();
        public List<DateTime> MessageThrottle => messageThrottle;

        /// <summary>
        /// The list order is the value used by getKeyFromValue and getClassFromValue, and
        /// getKeyFromClass takes the first entry with a matching class. Example: value 3 gives
        /// "EmoteText_Thank".
        /// </summary>
        public static List<EmoteInfo> EmoteClasses = new List<EmoteInfo>
        {
            new EmoteInfo("Hello", EmoteClass.Greeting),
            new EmoteInfo("Praise", EmoteClass.Praise),
            new EmoteInfo("Diss", EmoteClass.Diss),
            new EmoteInfo("Thank", EmoteClass.Thanks),
            new EmoteInfo("Oops", EmoteClass.Oops),
            new EmoteInfo("Threaten", EmoteClass.Threaten),
            new EmoteInfo("Boast", EmoteClass.Boast)
        };

        private void Awake()
        {
            if (EmoteText != null)
            {
                InitialFontSize = EmoteText.fontSize;
                InitialFont = EmoteText.font;
            }

            if (XDebug.Verify(LerpToggle != null))
            {
                // Snaps the toggle to 0 at startup instead of lerping there.
                LerpToggle.SnapTo(0f);
            }
        }

        public void Init(Player player, bool muted = false)
        {
            if (XDebug.Verify(player != null))
            {
                Player = player;
                Muted = muted;

                if (XDebug.Verify(EmoteText != null))
                {
                    Parent = EmoteText.transform.parent;
                }
            }
        }

        /// <summary>
        /// Values at or beyond the list count fail the check and give null.
        /// </summary>
        private static string getKeyFromValue(int value)
        {
            if (!XDebug.Verify(value < EmoteClasses.Count))
            {
                return null;
            }

            return $"EmoteText_{EmoteClasses[value].Key}";
        }

        private static EmoteClass getClassFromValue(int value)
        {
            if (!XDebug.Verify(value < EmoteClasses.Count))
            {
                return EmoteClass.Greeting;
            }

            return EmoteClasses[value].Class;
        }

        /// <summary>
        /// Classes in EmoteClasses are resolved first; GoodGame, PlayAgain and Thinking have fixed
        /// keys, and any other class gives null, which Perform treats as failure.
        /// </summary>
        private static string getKeyFromClass(EmoteClass emoteClass)
        {
            foreach (EmoteInfo e in EmoteClasses)
            {
                if (e.Class == emoteClass)
                {
                    return $"EmoteText_{e.Key}";
                }
            }

            switch (emoteClass)
            {
                case EmoteClass.GoodGame:
                    return "EmoteText_GG";

                case EmoteClass.PlayAgain:
                    return "EmoteText_PlayAgain";

                case EmoteClass.Thinking:
                    return "EmoteText_Thinking";
            }

            return null;
        }

        /// <summary>
        /// Starts from the default class key; a valid portrait whose Emotes array is long enough
        /// can replace it, but only with a non-empty entry that Localization has. GUID.Invalid
        /// keeps the default.
        /// </summary>
        public static string GetEmoteStringKey(GUID portrait, EmoteClass emoteClass)
        {
            string emoteKey = getKeyFromClass(emoteClass);

            if (portrait != GUID.Invalid)
            {
                PlayerPortraitData portraitData = MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(portrait);
                if (XDebug.Verify(portraitData != null) && portraitData.Emotes != null &&
                    portraitData.Emotes.Length > (int)emoteClass)
                {
                    string customEmoteKey = portraitData.Emotes[(int)emoteClass];
                    if (!string.IsNullOrEmpty(customEmoteKey))
                    {
                        if (XDebug.Verify(Localization.HasKey(customEmoteKey)))
                        {
                            emoteKey = customEmoteKey;
                        }
                    }
                }
            }

            return emoteKey;
        }

        /// <summary>
        /// Returns the class actually shown, or EmoteClass.Count when there is no player, the emote
        /// is muted, or no key resolves; numbers from 12 up are handed to PerformExtended
        /// unchanged.
        /// </summary>
        public EmoteClass Perform(int emoteClass, int emoteIndex)
        {
            if (XDebug.Verify(Player != null) && !Muted)
            {
                if (emoteClass < 12)
                {
                    string font = null;
                    int fontSize = InitialFontSize;
                    // White text on a clear background is only the fallback: when portrait data is
                    // found, its colors always replace these, with no zero check, unlike the
                    // EmoteData colors in PerformExtended.
                    Color32 textColor = Color.white;
                    Color32 backgroundColor = Color.clear;
                    float displayTime = DisplayTime;
                    float fadeTime = FadeTime;
                    PlayerPortraitData portraitData =
                        MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(Player.PortraitGuid);
                    if (XDebug.Verify(portraitData != null))
                    {
                        if (!string.IsNullOrEmpty(portraitData.EmoteFont))
                        {
                            font = portraitData.EmoteFont;
                        }

                        if (portraitData.EmoteFontSize > 0)
                        {
                            fontSize = portraitData.EmoteFontSize;
                        }

                        textColor = XColor.FromRgba(portraitData.EmoteColor);
                        backgroundColor = XColor.FromRgba(portraitData.EmoteBackgroundColor);
                    }

                    string emoteKey = getKeyFromClass((EmoteClass)emoteClass);
                    // Same override rule as GetEmoteStringKey, applied here to the raw class
                    // number.
                    if (XDebug.Verify(portraitData != null) && portraitData.Emotes != null &&
                        portraitData.Emotes.Length > emoteClass)
                    {
                        string customEmoteKey = portraitData.Emotes[emoteClass];
                        if (!string.IsNullOrEmpty(customEmoteKey))
                        {
                            if (XDebug.Verify(Localization.HasKey(customEmoteKey)))
                            {
                                emoteKey = customEmoteKey;
                            }
                        }
                    }

                    if (XDebug.Verify(emoteKey != null))
                    {
                        // emoteIndex goes to Localization.GetWeighted together with the key; the
                        // throttle is pruned at the current time before the new timestamp is
                        // appended.
                        Player.Emote(Localization.GetWeighted(emoteKey, emoteIndex), displayTime, fadeTime, fontSize,
                            textColor, backgroundColor, font);

                        EmoteEvent.PruneThrottle(MessageThrottle, DateTime.UtcNow);
                        MessageThrottle.Add(DateTime.UtcNow);

                        return (EmoteClass)emoteClass;
                    }
                }
                else
                {
                    return PerformExtended(emoteClass, emoteIndex);
                }
            }

            return EmoteClass.Count;
        }

        public EmoteClass PerformExtended(int emoteClass, int emoteIndex)
        {
            // Guards direct callers; Perform only forwards numbers that already pass this check.
            if (!XDebug.Verify(emoteClass >= 12))
            {
                return EmoteClass.Count;
            }

            // Example: 14 becomes index 2 of the player's emote list; only the first 8 entries can
            // be reached, so 20 or an index past the list's end returns Count.
            emoteClass -= 12;
            List<GUID> emoteList = Player.SetupData.EmoteList;
            if (emoteList != null && emoteClass >= 0 && emoteClass < XMath.Min(emoteList.Count, 8))
            {
                string font = null;
                int fontSize = InitialFontSize;
                Color32 textColor = Color.white;
                Color32 backgroundColor = Color.clear;
                float displayTime = DisplayTime;
                float fadeTime = FadeTime;
                /* Assume values based on player portrait */
                PlayerPortraitData portraitData =
                    MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(Player.PortraitGuid);
                if (XDebug.Verify(portraitData != null))
                {
                    if (!string.IsNullOrEmpty(portraitData.EmoteFont))
                    {
                        font = portraitData.EmoteFont;
                    }

                    if (portraitData.EmoteFontSize > 0)
                    {
                        fontSize = portraitData.EmoteFontSize;
                    }

                    textColor = XColor.FromRgba(portraitData.EmoteColor);
                    backgroundColor = XColor.FromRgba(portraitData.EmoteBackgroundColor);
                }

                EmoteData emoteData = MTSingleton<WorldDatabase>.Instance.GetEmote(emoteList[emoteClass]);
                if (XDebug.Verify(emoteData != null))
                {
                    if (!string.IsNullOrEmpty(emoteData.Font))
                    {
                        font = emoteData.Font;
                    }

                    if (emoteData.FontSize > 0)
                    {
                        fontSize = emoteData.FontSize;
                    }

                    if (emoteData.TextColor != 0u)
                    {
                        textColor = XColor.FromRgba(emoteData.TextColor);
                    }

                    if (emoteData.BackgroundColor != 0u)
                    {
                        backgroundColor = XColor.FromRgba(emoteData.BackgroundColor);
                    }

                    if (emoteData.Linger > 0.1f)
                    {
                        displayTime = emoteData.Linger;
                    }

                    // Text takes precedence over animation; a text key missing from Localization
                    // aborts without recording a throttle entry.
                    if (!string.IsNullOrEmpty(emoteData.Text))
                    {
                        if (!XDebug.Verify(Localization.HasKey(emoteData.Text)))
                        {
                            return EmoteClass.Count;
                        }

                        Player.Emote(Localization.GetWeighted(emoteData.Text, emoteIndex), displayTime, fadeTime,
                            fontSize, textColor, backgroundColor, font);
                    }
                    else if (XDebug.Verify(!string.IsNullOrEmpty(emoteData.Anim)))
                    {
                        // The prefab is loaded from the "Emotes/" folder of the asset bundles,
                        // named by the emote's Anim value.
                        GameObject animObj =
                            GlobalSingleton<AssetBundleLoader>.Instance.Load<GameObject>("Emotes/" + emoteData.Anim);
                        // Fails when the prefab did not load or Init never set Parent; the
                        // previous animation is still kept at that point.
                        if (!XDebug.Verify(animObj != null && Parent != null))
                        {
                            return EmoteClass.Count;
                        }

                        if (Anim != null)
                        {
                            Destroy(Anim);
                        }

                        Anim = Instantiate(animObj, Parent);
                        if (!XDebug.Verify(Anim != null))
                        {
                            return EmoteClass.Count;
                        }

                        // The instance is renamed to the Anim value so it carries that name
                        // instead of Unity's clone suffix.
                        Anim.name = emoteData.Anim;
                        Player.Emote(Anim, displayTime, fadeTime, textColor, backgroundColor);
                    }

                    // Reached for both text and animation emotes, so both count toward the
                    // throttle.
                    EmoteEvent.PruneThrottle(MessageThrottle, DateTime.UtcNow);
                    MessageThrottle.Add(DateTime.UtcNow);

                    // Returns the emote data's Equiv class, not the number that was requested.
                    return emoteData.Equiv;
                }
            }

            return EmoteClass.Count;
        }
    }
}
