/*
 * Saves the current screen as a PNG under the persistent data folder. The capture is deferred to
 * the end of the frame when a ClientController can run the coroutine, and done at once otherwise.
 */
using System;
using System.Collections;
using System.IO;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public static class ScreenShots
    {
        public const string FolderName = "ScreenShots";

        /// <summary>Captures the current frame once it has finished rendering.</summary>
        public static void Save()
        {
            // ReadPixels needs the finished frame; without a client controller there is nothing to
            // run the coroutine, so the capture happens immediately.
            if (GlobalSingleton<ClientController>.IsInstantiated)
            {
                GlobalSingleton<ClientController>.Instance.StartCoroutine(captureAtEndOfFrame());
            }
            else
            {
                capture();
            }
        }

        private static IEnumerator captureAtEndOfFrame()
        {
            yield return new WaitForEndOfFrame();
            capture();
        }

        private static void capture()
        {
            int width = Screen.width;
            int height = Screen.height;
            // Screen-sized RGB texture without mipmaps. It is destroyed right after encoding,
            // since only the PNG bytes are kept.
            var texture = new Texture2D(width, height, TextureFormat.RGB24, false);
            texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            texture.Apply();
            byte[] png = texture.EncodeToPNG();
            UnityEngine.Object.Destroy(texture);

            string folder = FileSystem.PathCombine(FileSystem.PersistentDataPath, FolderName);
            // Milliseconds in the name keep shots taken within the same second apart.
            string path = FileSystem.PathCombine(folder, "Screenshot_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".png");
            // A failure to create the folder or write the file is logged as a warning and not
            // rethrown.
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(path, png);
                XDebug.Log("Screenshot saved to {0}", path);
            }
            catch (Exception e)
            {
                XDebug.LogWarning("Screenshot could not be saved to {0}: {1}", path, e.Message);
            }
        }
    }
}
