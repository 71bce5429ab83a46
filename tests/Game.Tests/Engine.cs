using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>Tests that drive the engine stand-in share its global state, so they run one at a time.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection { }

    public static class Engine
    {
        /// <summary>A fresh engine whose Application folders lie under a new temporary folder.</summary>
        public static string Fresh()
        {
            string home = Path.Combine(Path.GetTempPath(), "ccg-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("UNITY_STANDIN_HOME", home);
            EngineLoop.Reset();
            Pointer.Reset();
            // Nor a message an earlier engine left queued.
            while (GameDialog.CurrentToken != 0)
                GameDialog.Hide(GameDialog.CurrentToken);
            return home;
        }

        /// <summary>Runs frames until the condition holds, giving background work (file and web requests) real time.</summary>
        public static bool RunUntil(Func<bool> condition, int seconds = 10)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                EngineLoop.RunFrame();
                Thread.Sleep(1);
            }
            return true;
        }
    }
}
