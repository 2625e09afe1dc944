/*
 * Entry point that BepInEx runs. Awake stores the logger and binds four settings in the General
 * section of the plug-in's config file. Only then does it apply every Harmony patch class in this
 * assembly, so the static config entries are already set when any patch is installed.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Lorrato.RepoSaveOrganizer.Core;

namespace Lorrato.RepoSaveOrganizer;

public enum LanguageOption
{
    Auto,
    English,
    Japanese
}

/// <summary>
/// Created by BepInEx: binds the settings and patches the SAVES page with every patch in this assembly.
/// </summary>
[BepInPlugin("lorrato.reposaveorganizer", "RepoSaveOrganizer", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Stays null until GetSharedCatalog is first called, and is static so it outlives any one menu
    /// page.
    /// </summary>
    private static SaveManagerCatalog sharedCatalog;

    internal static ManualLogSource Log;
    public static ConfigEntry<int> MaxSaveSlots;
    public static ConfigEntry<int> MaxBackupsPerSave;
    public static ConfigEntry<bool> ProtectPinnedFromBulkDelete;
    public static ConfigEntry<LanguageOption> LanguageMode;

    private void Awake()
    {
        Log = Logger;
        MaxSaveSlots = Config.Bind("General", "MaxSaveSlots", 0, "Most save slots the SAVES page allows (0 or less: no cap).");
        MaxBackupsPerSave = Config.Bind("General", "MaxBackupsPerSave", 10, "Backups kept for each save when the game saves.");
        ProtectPinnedFromBulkDelete = Config.Bind("General", "ProtectPinnedFromBulkDelete", true, "Pinned saves are skipped by bulk delete.");
        LanguageMode = Config.Bind("General", "LanguageMode", LanguageOption.Auto, "Auto follows the game's language; English or Japanese forces one.");
        // The Harmony id is the same string as the plugin GUID in the attribute above.
        new Harmony("lorrato.reposaveorganizer").PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo("Save organizer loaded.");
    }

    /// <summary>One catalog for the whole game session, loaded once from the config folder.</summary>
    public static SaveManagerCatalog GetSharedCatalog()
    {
        // The catalog is built on the first call only, and every later call returns that same
        // instance.
        return sharedCatalog ??= new SaveManagerCatalog(Path.Combine(Paths.ConfigPath, "lorrato.reposaveorganizer.catalog.json"));
    }
}
