/*
 * Gives a second running copy of the game its own preferences folder when another process holds
 * the normal Prefs.json exclusively. The first PrefsPath read decides once, under a lock, and
 * later reads reuse that answer. A slot is claimed with a named mutex kept for the rest of the
 * process. The folder lives under local application data, keyed by a hash of the normal
 * preferences path. Any exception falls back to the game's own path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Core;

[HarmonyPatch(typeof(PrefsManager), "get_PrefsPath")]
internal static class SharedPreferencesIsolationPatch
{
    private static readonly object sync = new();
    /// <summary>
    /// Set before any check, so the decision is made only once. A failed attempt, or an exception
    /// partway through, leaves isolatedPath empty, and every later read then uses the game's own
    /// path.
    /// </summary>
    private static bool initialized;
    private static string isolatedPath;
    /// <summary>
    /// Held in a static field so the claimed slot's mutex stays owned for the life of the process.
    /// </summary>
    private static Mutex profileMutex;

    private static bool Prefix(ref string __result)
    {
        try
        {
            if (!TryGetIsolatedPath(out string path))
            {
                return true;
            }
            __result = path;
            return false;
        }
        catch (Exception exception)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin != null)
            {
                plugin.LogLevelTransition("Could not activate the isolated secondary-instance preferences profile: " + exception.Message);
            }
            return true;
        }
    }

    private static bool TryGetIsolatedPath(out string path)
    {
        lock (sync)
        {
            if (!initialized)
            {
                initialized = true;
                DirectoryInfo gameDirectory = Directory.GetParent(Application.dataPath);
                if (gameDirectory == null)
                {
                    path = null;
                    return false;
                }
                string normalPath = Path.Combine(gameDirectory.FullName, "Preferences");
                // If Prefs.json is not locked, no other copy is using it, so the normal path is
                // kept.
                if (!IsFileLocked(Path.Combine(normalPath, "Prefs.json")))
                {
                    path = null;
                    return false;
                }
                isolatedPath = ClaimProfilePath(normalPath);
                Directory.CreateDirectory(isolatedPath);
                BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
                if (plugin != null)
                {
                    plugin.LogIsolatedPreferences(isolatedPath);
                }
            }
            path = isolatedPath;
            return !string.IsNullOrEmpty(isolatedPath);
        }
    }

    private static bool IsFileLocked(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }
        try
        {
            // Opening for read/write with FileShare.None throws IOException while another process
            // has the file open. Other exceptions, such as access denial, propagate to Prefix's
            // catch.
            using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                return false;
            }
        }
        catch (IOException)
        {
            return true;
        }
    }

    private static string ClaimProfilePath(string normalPath)
    {
        string hash = HashPath(normalPath);
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ULTRAKILL", "BloodlinkInstances", hash);
        // Slots 2 to 4 are tried without waiting, and the first free one wins. For example, with
        // Instance-2 already held, the next copy gets Instance-3. If all three are held, a folder
        // named after the process id is used.
        for (int slot = 2; slot <= 4; slot++)
        {
            // The Local\ prefix scopes the mutex name to the current session.
            Mutex candidate = new(false, @"Local\BloodlinkPrefs_" + hash + "_" + slot);
            try
            {
                if (candidate.WaitOne(0))
                {
                    profileMutex = candidate;
                    return Path.Combine(root, "Instance-" + slot);
                }
            }
            catch (AbandonedMutexException)
            {
                profileMutex = candidate;
                return Path.Combine(root, "Instance-" + slot);
            }
            catch (Exception)
            {
                candidate.Dispose();
            }
        }
        return Path.Combine(root, "Process-" + System.Diagnostics.Process.GetCurrentProcess().Id);
    }

    private static string HashPath(string path)
    {
        using SHA256 hash = SHA256.Create();
        // The full path is upper-cased before hashing, so differently cased spellings of the same
        // folder give the same hash. Only the first 8 bytes are kept, giving 16 hex characters.
        byte[] bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()));
        StringBuilder text = new(16);
        for (int i = 0; i < 8; i++)
        {
            text.Append(bytes[i].ToString("x2"));
        }
        return text.ToString();
    }
}
