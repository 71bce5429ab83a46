using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace BrisaTec.Util
{
    /// <summary>
    /// Reads return null (and log) instead of throwing when a file is missing or unreadable.
    /// </summary>
    public static class FileSystem
    {
        /// <summary>Folder of the game data JSON inside the Resources root, for Resources.Load paths.</summary>
        public const string GameDataResourcePath = "GameData/";

        /// <summary>Application.persistentDataPath: the per-user writable data folder.</summary>
        public static string PersistentDataPath
        {
            get { return Application.persistentDataPath; }
        }

        /// <summary>Writable folder where game data JSON built at run time is written.</summary>
        public static string WriteableGameDataJsonPath
        {
            get { return PathCombine(PersistentDataPath, "GameData"); }
        }

        public static string PathCombine(params string[] parts)
        {
            return Path.Combine(parts);
        }

        /// <summary>The folder part of a file path ("Art/card.png" gives "Art"); "" when there is none.</summary>
        public static string GetDirectoryFromFilePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return string.Empty;
            }
            return Path.GetDirectoryName(filePath) ?? string.Empty;
        }

        /// <summary>The folder holding the executable, without a trailing separator.</summary>
        public static string GetExecutableSettingsPath()
        {
            string dataPath = Application.dataPath;
            string folder = string.IsNullOrEmpty(dataPath) ? null : Path.GetDirectoryName(dataPath.TrimEnd('/', '\\'));
            if (string.IsNullOrEmpty(folder))
            {
                folder = AppContext.BaseDirectory;
            }
            return folder.TrimEnd('/', '\\');
        }

        public static bool FileExists(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        public static FileInfo GetFileInfo(string path)
        {
            return new FileInfo(path);
        }

        /// <summary>Creates the folder (and its parents) if needed; returns whether it exists afterwards.</summary>
        public static bool VerifyDirectoryExists(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return true; // the current folder
            }
            try
            {
                Directory.CreateDirectory(directory);
                return true;
            }
            catch (Exception e)
            {
                XDebug.LogError("Could not create directory {0}: {1}", directory, e.Message);
                return false;
            }
        }

        public static string ReadAllText(string path)
        {
            if (!FileExists(path))
            {
                return null;
            }
            try
            {
                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception e)
            {
                XDebug.LogWarning("Could not read {0}: {1}", path, e.Message);
                return null;
            }
        }

        public static byte[] ReadAllBytes(string path)
        {
            if (!FileExists(path))
            {
                return null;
            }
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                XDebug.LogWarning("Could not read {0}: {1}", path, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the whole file or nothing: the text goes to a temporary file in the same folder
        /// (created if missing) that then replaces the target. Returns whether it succeeded.
        /// </summary>
        public static bool WriteAllTextRobust(string path, string contents)
        {
            string tempPath = path + ".tmp";
            try
            {
                string directory = GetDirectoryFromFilePath(path);
                if (!VerifyDirectoryExists(directory))
                {
                    return false;
                }
                File.WriteAllText(tempPath, contents ?? string.Empty, new UTF8Encoding(false));
                File.Move(tempPath, path, true);
                return true;
            }
            catch (Exception e)
            {
                XDebug.LogError("Could not write {0}: {1}", path, e.Message);
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Deflates data[offset, offset+count) (count -1: to the end) and returns it after
        /// header[headerOffset, headerOffset+headerCount) (headerCount -1: to the end; header may
        /// be null). Returns null on failure.
        /// </summary>
        public static byte[] Compress(byte[] data, int offset, int count, byte[] header, int headerOffset, int headerCount)
        {
            if (data == null)
            {
                return null;
            }
            try
            {
                if (count < 0)
                {
                    count = data.Length - offset;
                }
                using (MemoryStream output = new MemoryStream())
                {
                    if (header != null)
                    {
                        if (headerCount < 0)
                        {
                            headerCount = header.Length - headerOffset;
                        }
                        output.Write(header, headerOffset, headerCount);
                    }
                    using (DeflateStream deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                    {
                        deflate.Write(data, offset, count);
                    }
                    return output.ToArray();
                }
            }
            catch (Exception e)
            {
                XDebug.LogError("Compress failed: {0}", e.Message);
                return null;
            }
        }

        /// <summary>Inflates what Compress produced, starting at offset (past the header). Null on failure.</summary>
        public static byte[] Decompress(byte[] data, int offset)
        {
            if (data == null || offset < 0 || offset > data.Length)
            {
                return null;
            }
            try
            {
                using (MemoryStream input = new MemoryStream(data, offset, data.Length - offset))
                using (DeflateStream inflate = new DeflateStream(input, CompressionMode.Decompress))
                using (MemoryStream output = new MemoryStream())
                {
                    inflate.CopyTo(output);
                    return output.ToArray();
                }
            }
            catch (Exception e)
            {
                XDebug.LogWarning("Decompress failed: {0}", e.Message);
                return null;
            }
        }
    }
}
