/*
 * Redirects PrefsManager's preference path for a second game instance on one machine. On first use
 * it checks whether the normal Preferences/Prefs.json can be opened exclusively. If it cannot, it
 * claims one of three numbered slots through named mutexes, or falls back to a per-process folder.
 * The chosen folder is cached for every later call, with static state guarded by a lock. Any
 * exception falls back to the native path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Core;

// A second local game instance must not share the ordinary Preferences profile. When the normal
// profile is already locked by another process, this instance selects an instance-local profile.
[HarmonyPatch(typeof(PrefsManager), "get_PrefsPath")]
internal static class SharedPreferencesIsolationPatch
{
    private static readonly object sync = new object();
    private static bool initialized;
    private static string isolatedPath;
    /// <summary>
    /// Kept referenced so this process stays the owner of its claimed slot.
    /// </summary>
    private static Mutex profileMutex;

    /// <summary>
    /// Replaces the getter's result and skips the original only when an isolated path exists;
    /// otherwise the native path is used.
    /// </summary>
    private static bool Prefix(ref string __result)
    {
        try
        {
            if (!TryGetIsolatedPath(out string path)) return true;
            __result = path;
            return false;
        }
        catch (Exception ex)
        {
            // Never prevent the game's preferences initialization.
            var plugin = BloodlinkPlugin.Instance;
            if (plugin != null)
            {
                plugin.LogLevelTransition(
                    "Could not activate the isolated secondary-instance preferences profile: " +
                    ex.Message);
            }
            return true;
        }
    }

    private static bool TryGetIsolatedPath(out string path)
    {
        lock (sync)
        {
            // The decision is made once: initialized is set before any check, so later calls
            // return whatever isolatedPath holds, which is null when the normal profile was
            // usable.
            if (!initialized)
            {
                initialized = true;
                // The parent of the game's data folder is the install folder that contains
                // Preferences.
                DirectoryInfo gameFolder = Directory.GetParent(Application.dataPath);
                if (gameFolder == null)
                {
                    path = null;
                    return false;
                }

                string normalPrefsFolder = Path.Combine(gameFolder.FullName, "Preferences");

                // Keep the ordinary (host or single-player) profile when it is writable.
                if (!IsFileLocked(Path.Combine(normalPrefsFolder, "Prefs.json")))
                {
                    path = null;
                    return false;
                }

                // Bound the per-machine preference variants instead of creating one profile
                // per launcher. This supports a local host and up to three local joiners.
                isolatedPath = ClaimProfilePath(normalPrefsFolder);
                Directory.CreateDirectory(isolatedPath);

                var plugin = BloodlinkPlugin.Instance;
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
        // A missing file counts as unlocked, so a first launch keeps the normal profile.
        if (!File.Exists(filePath)) return false;

        try
        {
            // FileShare.None makes the open fail with IOException while another process holds the
            // file. Other exception types propagate to Prefix's catch.
            using (var _ = new FileStream(filePath, FileMode.Open,
                                          FileAccess.ReadWrite, FileShare.None))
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
        // Slot names and the folder are derived from the install-path hash, so separate installs
        // never contend for the same slots.
        string pathHash = HashPath(normalPath);
        string instancesFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ULTRAKILL", "BloodlinkInstances", pathHash);

        // Slots run from 2 to 4. For example, if slots 2 and 3 are already owned, this instance
        // claims Instance-4.
        for (int gameInstance = 2; gameInstance <= 4; gameInstance++)
        {
            // The Local\ prefix scopes the mutex to the current session, and WaitOne(0) tries to
            // take ownership without waiting.
            var mutex = new Mutex(false, "Local\\BloodlinkPrefs_" + pathHash + "_" + gameInstance);
            try
            {
                if (mutex.WaitOne(0))
                {
                    profileMutex = mutex;
                    return Path.Combine(instancesFolder, "Instance-" + gameInstance);
                }
            }
            catch (AbandonedMutexException)
            {
                // The prior owner exited uncleanly. This process now owns that numbered slot.
                profileMutex = mutex;
                return Path.Combine(instancesFolder, "Instance-" + gameInstance);
            }
            catch (Exception)
            {
                // A mutex that threw on acquisition is disposed, and the next slot is tried.
                mutex.Dispose();
            }
        }

        // Overflow case: all numbered slots are taken, so fall back to a per-process profile.
        return Path.Combine(instancesFolder,
            "Process-" + Process.GetCurrentProcess().Id);
    }

    /// <summary>
    /// The full path is uppercased before hashing, so differently cased or relative spellings of
    /// one folder share a hash. The first 8 bytes become 16 hex characters.
    /// </summary>
    private static string HashPath(string path)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                Path.GetFullPath(path).ToUpperInvariant()));
            var text = new StringBuilder(16);
            for (int i = 0; i < 8; i++) text.Append(hash[i].ToString("x2"));
            return text.ToString();
        }
    }
}
