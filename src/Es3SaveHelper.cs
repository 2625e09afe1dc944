/*
 * Reads and edits encrypted save files under the saves folder through the ES3 API, taking the
 * encryption password and the default stats layout from the game's StatsManager. ReadSummary loads
 * run stats, team name, date and play time into a SaveSummary and keeps it per folder, reusing it
 * only while the file's write time and length stay the same. The duplicate, rename and blank-slot
 * methods write through ES3Settings with AES and the key from GetVanillaEs3Key, then call
 * Invalidate so the next read reloads. Folder names go through SaveFolderOperations checks before
 * any path is built from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Lorrato.RepoSaveOrganizer.Core;
using UnityEngine;

namespace Lorrato.RepoSaveOrganizer;

internal static class Es3SaveHelper
{
    /// <summary>
    /// Keys compare case-insensitively, so "Save1" and "save1" share one entry.
    /// </summary>
    private static readonly Dictionary<string, CachedEntry> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Private StatsManager fields looked up by reflection; each can be null if the field is
    /// absent, and every use checks for that.
    /// </summary>
    private static readonly FieldInfo? Es3FormatKeyField = AccessTools.Field(typeof(StatsManager), "totallyNormalString");
    private static readonly FieldInfo? DictOfDictsField = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
    private static readonly FieldInfo? DoNotSaveField = AccessTools.Field(typeof(StatsManager), "doNotSaveTheseDictionaries");

    public static string SavesRoot => Application.persistentDataPath + "/saves";

    /// <summary>
    /// Gives the string held in StatsManager's private field, or empty when there is no instance,
    /// the field is missing or its value is empty. Callers pass the result straight in as the AES
    /// password.
    /// </summary>
    internal static string GetVanillaEs3Key()
    {
        if (StatsManager.instance != null && Es3FormatKeyField != null)
        {
            if (Es3FormatKeyField.GetValue(StatsManager.instance) is string k && !string.IsNullOrEmpty(k))
                return k;
        }
        return "";
    }

    /// <summary>
    /// A null or blank name clears the whole cache; otherwise only that folder's entry is dropped.
    /// </summary>
    public static void Invalidate(string folderName = null)
    {
        if (string.IsNullOrWhiteSpace(folderName))
            Cache.Clear();
        else
            Cache.Remove(folderName);
    }

    /// <summary>
    /// Resolves the folder first; an unresolvable name yields an invalid summary that uses the
    /// folder name as the team name.
    /// </summary>
    public static SaveSummary ReadSummary(string folderName, IReadOnlyList<string> backups = null)
    {
        if (!SaveFolderOperations.TryResolveSaveSubdirectory(SavesRoot, folderName, out string dir))
            return new SaveSummary { FolderName = folderName ?? "", TeamName = folderName ?? "", IsValid = false, BackupCount = backups != null ? backups.Count : 0 };

        string es3 = Path.Combine(dir, folderName + ".es3");

        bool primaryExists = File.Exists(es3);
        // If the primary file is missing, the first backup's file is read instead, but IsValid is
        // later set from primaryExists, so such a summary shows stats yet stays invalid.
        if (!primaryExists && backups != null && backups.Count > 0 && SaveFolderOperations.IsSafeSaveFolderName(backups[0]))
        {
            string backupEs3 = Path.Combine(dir, backups[0] + ".es3");
            if (File.Exists(backupEs3))
                es3 = backupEs3;
        }

        // Zero when the directory does not exist.
        long createdTicks = Directory.Exists(dir) ? Directory.GetCreationTimeUtc(dir).Ticks : 0L;
        if (!File.Exists(es3))
            return new SaveSummary { FolderName = folderName, TeamName = folderName, CreationUtcTicks = createdTicks, LastWriteUtcTicks = createdTicks, IsValid = false, BackupCount = backups != null ? backups.Count : 0 };

        var fi = new FileInfo(es3);
        long ticks = fi.LastWriteTimeUtc.Ticks;
        long len = fi.Length;

        // A cached entry counts only if both write ticks and length match. BackupCount is
        // refreshed on the cached object because it comes from the caller, not the file; a null
        // list keeps the earlier count.
        if (Cache.TryGetValue(folderName, out var cached) && cached.LastWriteTicks == ticks && cached.Length == len)
        {
            cached.Summary.BackupCount = backups != null ? backups.Count : cached.Summary.BackupCount;
            return cached.Summary;
        }

        // Starts invalid with the default team name; fields are filled only as keys are found.
        var s = new SaveSummary
        {
            FolderName = folderName,
            TeamName = "R.E.P.O.",
            DateText = "",
            CreationUtcTicks = createdTicks,
            LastWriteUtcTicks = ticks,
            BackupCount = backups != null ? backups.Count : 0,
            IsValid = false
        };

        try
        {
            var settings = new ES3Settings(es3, ES3.EncryptionType.AES, GetVanillaEs3Key());
            if (ES3.KeyExists("dictionaryOfDictionaries", settings))
            {
                var dod = ES3.Load("dictionaryOfDictionaries",
                    null,
                    new Dictionary<string, Dictionary<string, int>>(), settings);
                // All three of level, currency and totalHaul must be present; if any is missing,
                // the stats stay zero and the summary stays invalid.
                if (dod != null && dod.TryGetValue("runStats", out var runStats) && runStats != null
                    && runStats.TryGetValue("level", out int lv)
                    && runStats.TryGetValue("currency", out int cu)
                    && runStats.TryGetValue("totalHaul", out int th))
                {
                    s.Level = lv;
                    s.Currency = cu;
                    s.TotalHaul = th;
                    s.IsValid = primaryExists;
                }
            }
            // Team name, date and play time are read independently of the stats block, so they can
            // appear on an invalid summary.
            if (ES3.KeyExists("teamName", settings))
                s.TeamName = ES3.Load<string>("teamName", settings) ?? "R.E.P.O.";
            if (ES3.KeyExists("dateAndTime", settings))
                s.DateText = ES3.Load<string>("dateAndTime", settings) ?? "";
            if (ES3.KeyExists("timePlayed", settings))
                s.TimePlayed = ES3.Load<float>("timePlayed", settings);
        }
        catch (Exception ex)
        {
            // A wrong key or unreadable file lands here; the partial summary is still cached
            // below, so the file is not re-read until its write time or length changes.
            Plugin.Log.LogWarning($"[SaveManager] Failed reading summary for '{folderName}': {ex.Message}");
        }

        Cache[folderName] = new CachedEntry
        {
            LastWriteTicks = ticks,
            Length = len,
            Summary = s
        };
        return s;
    }

    /// <summary>
    /// The callback gets the new folder and the path of its copied .es3 and re-tags the team name
    /// there. Example: "Alpha" becomes "Alpha" plus the copy suffix; a name already ending in the
    /// suffix is left as is, so copying a copy does not stack suffixes.
    /// </summary>
    public static string DuplicateSaveWithEs3Rename(string sourceFolderName)
    {
        string duplicatedFolder = SaveFolderOperations.DuplicateSaveDirectory(SavesRoot, sourceFolderName, null, (newFolder, newEs3Path) =>
        {
            try
            {
                var dupSettings = new ES3Settings(newEs3Path, ES3.EncryptionType.AES, GetVanillaEs3Key());

                string srcTeam = ES3.KeyExists("teamName", dupSettings)
                    ? (ES3.Load<string>("teamName", dupSettings) ?? "R.E.P.O.")
                    : "R.E.P.O.";

                string copyTag = SaveManagerLocalization.CopySuffix();
                string dupTeam = srcTeam.EndsWith(copyTag, StringComparison.Ordinal)
                    ? srcTeam
                    : srcTeam + copyTag;
                if (dupTeam.Length > 60) dupTeam = dupTeam.Substring(0, 60);

                ES3.Save("teamName", dupTeam, dupSettings);
                ES3.Save("teamNameChanged", true, dupSettings);
                // Stores the local date in yyyy-MM-dd form with invariant culture.
                ES3.Save("dateAndTime", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), dupSettings);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[SaveManager] Duplicate teamName update warning for '{newFolder}': {ex.Message}");
            }
        });

        // A null result means duplication failed, so there is nothing to invalidate.
        if (duplicatedFolder != null)
            Invalidate(duplicatedFolder);

        return duplicatedFolder;
    }

    /// <summary>
    /// Returns false for an unresolvable folder, a missing file or a blank name; names are trimmed
    /// and cut to 60 characters.
    /// </summary>
    public static bool RenameSaveTeam(string folderName, string newTeamName)
    {
        if (!SaveFolderOperations.TryResolveSaveSubdirectory(SavesRoot, folderName, out string dir))
            return false;
        string es3 = Path.Combine(dir, folderName + ".es3");
        if (!File.Exists(es3))
            return false;
        string team = (newTeamName ?? "").Trim();
        if (team.Length == 0)
            return false;
        if (team.Length > 60)
            team = team.Substring(0, 60);

        try
        {
            // The write time is restored after saving, so a rename does not change the
            // LastWriteUtcTicks that ReadSummary reports.
            var preserved = File.GetLastWriteTimeUtc(es3);
            var settings = new ES3Settings(es3, ES3.EncryptionType.AES, GetVanillaEs3Key());
            ES3.Save("teamName", team, settings);
            ES3.Save("teamNameChanged", true, settings);
            File.SetLastWriteTimeUtc(es3, preserved);
            // Needed because the restored write time could match the cached ticks; with an
            // unchanged length the old team name would otherwise be served.
            Invalidate(folderName);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[SaveOrganizer] Failed renaming '{folderName}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns the new folder name, or null if anything throws.
    /// </summary>
    public static string CreateBlankSaveSlot(string teamName)
    {
        try
        {
            string root = SavesRoot;
            if (!Directory.Exists(root))
                Directory.CreateDirectory(root);

            string folder = SaveFolderOperations.GenerateUniqueSaveFolderName(root);
            string dir = Path.Combine(root, folder);
            Directory.CreateDirectory(dir);
            string filePath = Path.Combine(dir, folder + ".es3");

            string team = string.IsNullOrWhiteSpace(teamName) ? "R.E.P.O." : teamName.Trim();
            if (team.Length > 60)
                team = team.Substring(0, 60);

            // Keys are collected in ES3's cache location and written to filePath in one go by
            // StoreCachedFile below.
            var settings = new ES3Settings(ES3.Location.Cache)
            {
                encryptionType = ES3.EncryptionType.AES,
                encryptionPassword = GetVanillaEs3Key(),
                path = filePath
            };

            ES3.Save("teamName", team, settings);
            ES3.Save("teamNameChanged", true, settings);
            ES3.Save("dateAndTime", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), settings);
            ES3.Save("timePlayed", 0f, settings);
            ES3.Save("playerNames", new Dictionary<string, string>(), settings);

            var dictData = new Dictionary<string, Dictionary<string, int>>();
            // Copies only the key set of StatsManager's dictionary, each with an empty inner
            // dictionary, skipping names in its do-not-save list; with no instance only runStats
            // is written.
            if (StatsManager.instance != null)
            {
                var baseDict = DictOfDictsField?.GetValue(StatsManager.instance) as Dictionary<string, Dictionary<string, int>>;
                if (baseDict != null)
                {
                    var blacklist = DoNotSaveField?.GetValue(StatsManager.instance) as List<string>;
                    foreach (var kvp in baseDict)
                    {
                        if (blacklist == null || !blacklist.Contains(kvp.Key))
                        {
                            dictData[kvp.Key] = new Dictionary<string, int>();
                        }
                    }
                }
            }

            // Overwrites any empty runStats from the loop with starting values; it holds the three
            // keys ReadSummary requires, so a fresh slot reads as valid at level 0.
            dictData["runStats"] = new Dictionary<string, int>
            {
                { "level", 0 },
                { "currency", 0 },
                { "lives", 3 },
                { "chargingStationCharge", 1 },
                { "chargingStationChargeTotal", 100 },
                { "totalHaul", 0 }
            };

            ES3.Save("dictionaryOfDictionaries", dictData, settings);
            ES3.Save("saveVersion", 1, settings);

            // Nothing reaches disk until this call.
            ES3.StoreCachedFile(settings);
            Invalidate(folder);

            return folder;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[SaveManager] Failed creating blank save slot: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Never returns null: a missing StatsManager, a null result or any exception all give an empty
    /// list.
    /// </summary>
    public static List<string> GetBackups(string folderName)
    {
        if (StatsManager.instance != null)
        {
            try
            {
                return StatsManager.instance.SaveFileGetBackups(folderName, SavesRoot) ?? new List<string>();
            }
            catch
            {
            }
        }
        return new List<string>();
    }

    /// <summary>
    /// Summary snapshot plus the file write ticks and length it was read at.
    /// </summary>
    private sealed class CachedEntry
    {
        public long LastWriteTicks;
        public long Length;
        public SaveSummary Summary = null!;
    }
}
