/*
 * Redirects PrefsManager's preferences path when another process already holds the normal
 * Prefs.json open. The first getter call decides once, under a lock, whether isolation is needed.
 * If it is, the process claims a numbered profile slot through a named mutex and caches the
 * resulting folder, which every later call returns. Any exception along the way falls back to the
 * game's normal path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ULTRAKILL.Bloodlink.Core
{
    /// Gives each secondary ULTRAKILL process, started while the normal
    /// preferences file is locked, its own writable settings profile, so no
    /// two instances share a save-file lock.
    [HarmonyPatch(typeof(PrefsManager), "get_PrefsPath")]
    internal static class SharedPreferencesIsolationPatch
    {
        static readonly object sync = new object();
        static bool initialized;
        static string isolatedPath;
        /// <summary>
        /// Kept for the lifetime of the process, so the claimed slot stays owned and other
        /// instances move on to the next slot.
        /// </summary>
        static Mutex profileMutex;

        static bool Prefix(ref string __result)
        {
            try
            {
                // When no isolated path applies, returning true lets the original getter compute
                // the normal path.
                if (!TryGetIsolatedPath(out string path)) return true;
                __result = path;
                return false;
            }
            catch (Exception exception)
            {
                // An exception, for example from the lock test, is logged and the normal path is
                // used. Since initialized is already set, later calls return false without
                // retrying.
                BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
                if (plugin != null)
                    plugin.LogLevelTransition(
                        "Could not activate the isolated secondary-instance preferences profile: " + exception.Message);
                return true;
            }
        }

        static bool TryGetIsolatedPath(out string path)
        {
            lock (sync)
            {
                if (!initialized)
                {
                    // Set before any check, so the decision is made only once, even when the file
                    // turns out to be unlocked or an exception follows.
                    initialized = true;
                    DirectoryInfo parent = Directory.GetParent(Application.dataPath);
                    if (parent == null) { path = null; return false; }

                    string normalPath = Path.Combine(parent.FullName, "Preferences");
                    // A missing Prefs.json, or one that can be opened exclusively, means this is
                    // the only instance and no isolation is needed.
                    if (!IsFileLocked(Path.Combine(normalPath, "Prefs.json"))) { path = null; return false; }

                    isolatedPath = ClaimProfilePath(normalPath);
                    Directory.CreateDirectory(isolatedPath);
                    BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
                    if (plugin != null) plugin.LogIsolatedPreferences(isolatedPath);
                }

                path = isolatedPath;
                return !string.IsNullOrEmpty(isolatedPath);
            }
        }

        static bool IsFileLocked(string filePath)
        {
            if (!File.Exists(filePath)) return false;
            try
            {
                // Opening with FileShare.None fails with IOException while another process has the
                // file open; otherwise the stream is closed at once.
                using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException) { return true; }
        }

        static string ClaimProfilePath(string normalPath)
        {
            // The hash keeps separate game installs in separate roots under the local application
            // data folder, and in separate mutex names.
            string pathId = HashPath(normalPath);
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ULTRAKILL", "BloodlinkInstances", pathId);

            // Slots 2 to 4 are tried without waiting, and the first free one names the folder
            // Instance-N. When all three are taken, the folder falls back to Process-<process id>.
            for (int instance = 2; instance <= 4; instance++)
            {
                Mutex candidate = new Mutex(false,
                    "Local\\BloodlinkPrefs_" + pathId + "_" + instance.ToString());
                try
                {
                    if (candidate.WaitOne(0))
                    {
                        profileMutex = candidate;
                        return Path.Combine(root, "Instance-" + instance.ToString());
                    }
                }
                catch (AbandonedMutexException)
                {
                    // The owner exited while holding it; ownership still passed.
                    profileMutex = candidate;
                    return Path.Combine(root, "Instance-" + instance.ToString());
                }
                catch (Exception)
                {
                    candidate.Dispose();
                }
            }

            Process current = Process.GetCurrentProcess();
            return Path.Combine(root, "Process-" + current.Id.ToString());
        }

        /// <summary>
        /// Normalizes to the full path in upper case so that differently cased spellings hash
        /// alike. It then keeps the first 8 bytes of the SHA-256 hash as 16 lowercase hex
        /// characters, so a first byte of 0x0a becomes "0a".
        /// </summary>
        static string HashPath(string path)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(path).ToUpperInvariant()));
                StringBuilder builder = new StringBuilder(16);
                for (int i = 0; i < 8; i++) builder.Append(bytes[i].ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
