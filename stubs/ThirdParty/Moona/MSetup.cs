// Stand-in for the Moona audio middleware's set-up and manager (Moona.MConfig, MSetup, MManager, MUtil, Localization): holds the configuration; there is no audio output.
using UnityEngine;

namespace Moona
{
    public class MConfig : ScriptableObject
    {
    }

    public static class MSetup
    {
        public static void Initialize(MConfig config)
        {
            if (MManager.Instance == null) MManager.Instance = new MManager();
            MManager.Instance.Config = config;
        }
    }

    // Exists once MSetup.Initialize has run.
    public class MManager
    {
        public static MManager Instance { get; internal set; }

        public MConfig Config { get; internal set; }
    }

    public static class MUtil
    {
        public enum StopMode
        {
            Immediate,
            FadeOut,
        }

        public enum EasingCurve
        {
            Linear,
        }
    }

    // Moona's own string table (used for credits such as artist names). No table is bundled, so a key is its own text.
    public static class Localization
    {
        public static string Get(string key)
        {
            return key;
        }
    }
}

namespace Caldavo
{
    // A designer-made bank of sound cues; subclasses declare the cues as fields.
    public class MBank : ScriptableObject
    {
    }
}
