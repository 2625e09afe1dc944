using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using Lorrato.RepoSaveOrganizer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoSaveOrganizer.Tests;

/// <summary>
/// One game for the whole run (Harmony patches are process-wide, so the plug-in loads once). Each test
/// starts from an empty saves folder, a forgotten catalog and the default settings.
/// </summary>
internal static class Game
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "reposaveorganizer-tests-" + Environment.ProcessId);
    private static CommandRunner runner;

    public static string SavesRoot => Path.Combine(Dir, "saves");

    public static CommandRunner Fresh()
    {
        if (Directory.Exists(SavesRoot))
            Directory.Delete(SavesRoot, true);
        Directory.CreateDirectory(SavesRoot);
        if (runner != null)
        {
            File.Delete(Path.Combine(Dir, "BepInEx", "config", "lorrato.reposaveorganizer.catalog.json"));
            typeof(Plugin).GetField("sharedCatalog", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Plugin.MaxSaveSlots.Value = 0;
            Plugin.MaxBackupsPerSave.Value = 10;
            Plugin.ProtectPinnedFromBulkDelete.Value = true;
            Plugin.LanguageMode.Value = LanguageOption.Auto;
            SemiFunc.localeCode = "en";
        }
        runner ??= new CommandRunner(Dir);
        Do("reopen");
        return runner;
    }

    /// <summary>Runs commands; a command that prints an error fails the test.</summary>
    public static void Do(params string[] commands)
    {
        foreach (string command in commands)
            Assert.Equal("", runner.Run(command));
    }

    public static string Run(string command) => runner.Run(command);

    public static string Show() => runner.Run("show");

    /// <summary>Save folders on disk, oldest first.</summary>
    public static string[] Saves() => Directory.GetDirectories(SavesRoot).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

    /// <summary>A fresh game with this many new saves; their folders, oldest first.</summary>
    public static string[] WithSaves(int count)
    {
        Fresh();
        for (int i = 0; i < count; i++)
            Do("new-game");
        return Saves();
    }

    /// <summary>The line of `show` that starts with this object's name.</summary>
    public static string Line(string screen, string name) => screen.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.Ordinal) || l == name);

    /// <summary>Save folders in the order the screen shows them.</summary>
    public static string[] Rows(string screen) => screen.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Save ", StringComparison.Ordinal)).Select(l => l.Substring(5)).ToArray();
}
