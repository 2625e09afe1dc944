// Stand-in for the game's StatsManager: the run's stats and the save files on disk, written and read with
// Easy Save (stand-in) under the game's own password. Only what the plug-in and the host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    private string totallyNormalString = "stand-in save password";
    private string saveFileCurrent = "";
    private Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    private List<string> doNotSaveTheseDictionaries = new List<string> { "itemsPurchased" };

    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public string teamName = "R.E.P.O.";
    public float timePlayed;

    private void Awake()
    {
        instance = this;
        dictionaryOfDictionaries["runStats"] = runStats;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
        ResetRun();
    }

    private static string SavesRoot => Path.Combine(Application.persistentDataPath, "saves");

    internal ES3Settings SettingsFor(string path) => new ES3Settings(path, ES3.EncryptionType.AES, totallyNormalString);

    private void ResetRun()
    {
        teamName = "R.E.P.O.";
        timePlayed = 0f;
        runStats.Clear();
        runStats["level"] = 0;
        runStats["currency"] = 0;
        runStats["lives"] = 3;
        runStats["chargingStationCharge"] = 1;
        runStats["chargingStationChargeTotal"] = 100;
        runStats["totalHaul"] = 0;
    }

    /// <summary>A new run under a new save named by the time; a name already taken moves on a second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileCreate()
    {
        ResetRun();
        DateTime now = DateTime.Now;
        string name;
        do
        {
            name = "REPO_SAVE_" + now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
            now = now.AddSeconds(1);
        }
        while (Directory.Exists(Path.Combine(SavesRoot, name)));
        saveFileCurrent = name;
        SaveGame(name);
    }

    /// <summary>Loads a save's team, time played and stats into the current run.</summary>
    public void LoadGame(string fileName)
    {
        var settings = SettingsFor(Path.Combine(SavesRoot, fileName, fileName + ".es3"));
        saveFileCurrent = fileName;
        teamName = ES3.Load<string>("teamName", settings);
        timePlayed = ES3.Load<float>("timePlayed", settings);
        var saved = ES3.Load<Dictionary<string, Dictionary<string, int>>>("dictionaryOfDictionaries", settings);
        foreach (var pair in saved)
        {
            if (!dictionaryOfDictionaries.TryGetValue(pair.Key, out var target))
                continue;
            target.Clear();
            foreach (var stat in pair.Value)
                target[stat.Key] = stat.Value;
        }
    }

    /// <summary>
    /// The old primary file becomes the newest backup, the run is written as the primary file, and the
    /// backups past the newest three are deleted.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        string folder = Path.Combine(SavesRoot, fileName);
        Directory.CreateDirectory(folder);
        string primary = Path.Combine(folder, fileName + ".es3");
        if (File.Exists(primary))
        {
            int next = SaveFileGetBackups(fileName, SavesRoot).Select(BackupNumber).DefaultIfEmpty(0).Max() + 1;
            File.Move(primary, Path.Combine(folder, fileName + "_BACKUP" + next + ".es3"));
        }

        var settings = SettingsFor(primary);
        ES3.Save("teamName", teamName, settings);
        ES3.Save("dateAndTime", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), settings);
        ES3.Save("timePlayed", timePlayed, settings);
        ES3.Save("dictionaryOfDictionaries", dictionaryOfDictionaries
            .Where(d => !doNotSaveTheseDictionaries.Contains(d.Key))
            .ToDictionary(d => d.Key, d => d.Value), settings);

        foreach (string backup in SaveFileGetBackups(fileName, SavesRoot).Skip(3))
            SemiFunc.DeleteFileSafe(Path.Combine(folder, backup + ".es3"));
    }

    /// <summary>The save's backup names, newest first, without extension.</summary>
    public List<string> SaveFileGetBackups(string saveFileName, string savesRoot)
    {
        string folder = Path.Combine(savesRoot, saveFileName);
        if (!Directory.Exists(folder))
            return new List<string>();
        return Directory.GetFiles(folder, saveFileName + "_BACKUP*.es3")
            .Select(Path.GetFileNameWithoutExtension)
            .OrderByDescending(BackupNumber)
            .ToList();
    }

    private static int BackupNumber(string backupName)
    {
        int at = backupName.LastIndexOf("_BACKUP", StringComparison.Ordinal);
        return at >= 0 && int.TryParse(backupName.Substring(at + 7), out int n) ? n : 0;
    }
}
