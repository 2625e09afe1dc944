/*
 * Drives the plug-in through the Game helpers, one job per test, the way a player would. Each test
 * makes saves with WithSaves, sends command strings through Do (clicks, right-clicks, typing, keys
 * and game actions such as play or new-game), then reads the printed screen with Show. Rows picks
 * the save rows out of that text, and Line picks the line of one named element. Plugin settings
 * and SemiFunc.localeCode are static, so some tests set them directly before their steps. The last
 * test runs the host in separate processes over one directory to check what survives a restart.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lorrato.RepoSaveOrganizer;
using Xunit;
using static RepoSaveOrganizer.Tests.Game;

namespace RepoSaveOrganizer.Tests;

/// <summary>One test a job, each played through the host as a player would.</summary>
public class JobTests
{
    [Fact]
    public void PluginStartsAndTheSavesPageShowsTheOrganizer()
    {
        var saves = WithSaves(2);
        string screen = Show();
        // The later of the two saves is expected on top because the default order is SORT: NEWEST,
        // as the sort button shows.
        Assert.Equal(new[] { saves[1], saves[0] }, Rows(screen));
        Assert.Equal("TabAll: ALL (2)", Line(screen, "TabAll"));
        Assert.Equal("BtnSort: SORT: NEWEST", Line(screen, "BtnSort"));
        Assert.Equal("PinBtn: ☆", Line(screen, "PinBtn"));
        Assert.Equal("MoveUpBtn: ▲", Line(screen, "MoveUpBtn"));
        // CheckBtn is expected as a bare name with no label after a colon, unlike the other row
        // buttons.
        Assert.Equal("CheckBtn", Line(screen, "CheckBtn"));
    }

    [Fact]
    public void FilterTabsShowTheirSavesAndCounts()
    {
        var s = WithSaves(3);
        // s[0] is pinned first; AddCat then takes the typed text as the new category's name.
        Do($"click {s[0]}/PinBtn", "click AddCat", "type Work");
        // A new category is expected to open at once, so the screen shows its empty hint and a
        // count of 0.
        string empty = Show();
        Assert.Equal("EmptyCategoryHint: No saves in this category", Line(empty, "EmptyCategoryHint"));
        Assert.Equal("UserCat_0: Work (0)", Line(empty, "UserCat_0"));
        // Back on ALL, a right-click on s[1] opens the category picker and PickCat_0 puts it in
        // Work, so the star tab then lists only the pinned s[0].
        Do("click TabAll", $"rclick {s[1]}", "click PickCat_0", "click TabPinned");
        Assert.Equal(new[] { s[0] }, Rows(Show()));
        Do("click TabUncat");
        string uncategorized = Show();
        // s[1] now has a category, so NONE lists s[0] and s[2], with the pinned s[0] first. That
        // gives counts of 1 pinned and 2 uncategorized.
        Assert.Equal(new[] { s[0], s[2] }, Rows(uncategorized));
        Assert.Equal("TabPinned: ★ (1)", Line(uncategorized, "TabPinned"));
        Assert.Equal("TabUncat: NONE (2)", Line(uncategorized, "TabUncat"));
        Do("click UserCat_0");
        string work = Show();
        Assert.Equal(new[] { s[1] }, Rows(work));
        // The empty-category hint must go once the category holds a save.
        Assert.Null(Line(work, "EmptyCategoryHint"));
    }

    [Fact]
    public void CategoryIsCreated()
    {
        WithSaves(1);
        // The typed name has a space on each side, and the tab is expected to show Work, so the
        // name is trimmed.
        Do("click AddCat", "type  Work ");
        string screen = Show();
        Assert.Equal("UserCat_0: Work (0)", Line(screen, "UserCat_0"));
        Assert.Equal("DelCat: DEL CAT", Line(screen, "DelCat"));
    }

    [Fact]
    public void CategoryIsRenamed()
    {
        WithSaves(1);
        Do("click AddCat", "type Work", "click RenCat");
        // RenCat is expected to open the input already filled with the current name.
        Assert.Contains("Input: Work", Show());
        Do("type Job");
        Assert.Equal("UserCat_0: Job (0)", Line(Show(), "UserCat_0"));
    }

    [Fact]
    public void CategoryIsRecoloured()
    {
        var s = WithSaves(1);
        // s[0] is put in Work and the Work tab is opened before recolouring.
        Do("click AddCat", "type Work", "click TabAll", $"rclick {s[0]}", "click PickCat_0", "click UserCat_0");
        var category = Plugin.GetSharedCatalog().GetCategories()[0];
        // The same category object is read again after ColCat, so the test expects the catalog to
        // change this instance's ColorHex in place.
        string colour = category.ColorHex;
        Do("click ColCat");
        Assert.NotEqual(colour, category.ColorHex);
        Assert.Equal("Header: [Work] R.E.P.O.", Line(Show(), "Header"));
    }

    [Fact]
    public void CategoryIsDeletedAndItsSavesBecomeUncategorized()
    {
        var s = WithSaves(1);
        Do("click AddCat", "type Job", "click TabAll", $"rclick {s[0]}", "click PickCat_0", "click UserCat_0", "click DelCat");
        // DelCat asks for confirmation naming the category, and the following yes confirms it.
        Assert.Contains("Delete category \"Job\"?", Show());
        Do("yes");
        string screen = Show();
        Assert.Null(Line(screen, "UserCat_0"));
        Assert.Equal("TabAll: ALL (1)", Line(screen, "TabAll"));
        Assert.Equal("TabUncat: NONE (1)", Line(screen, "TabUncat"));
        // With one save, s itself is the expected row list: the save is back under ALL and is
        // counted under NONE.
        Assert.Equal(s, Rows(screen));
    }

    [Fact]
    public void RowsAreCheckedWithShiftRangesAndCheckAll()
    {
        var s = WithSaves(4);
        // The visible order is s[3], s[2], s[1], s[0]. Clicking s[3] and then shift-clicking s[1]
        // checks the three rows between them, hence DEL(3).
        Do($"click {s[3]}/CheckBtn", $"shift-click {s[1]}/CheckBtn");
        string screen = Show();
        Assert.Equal("BtnBulkDel: DEL(3)", Line(screen, "BtnBulkDel"));
        Assert.Equal("InfoHeader: SAVE FILE", Line(screen, "InfoHeader"));
        Do("click BtnBulkDel");
        // The text after PopUp: lists what would be deleted, and the unchecked s[0] must not be in
        // it.
        Assert.DoesNotContain(s[0], Show().Split("PopUp:")[1]);
        // no cancels the delete; check-all then checks every row and relabels its own button
        // UNCHECK.
        Do("no", "click BtnSelAll");
        Assert.Equal("BtnSelAll: UNCHECK", Line(Show(), "BtnSelAll"));
        // With every row checked, ctrl+a clears them, so the delete button loses its count. In the
        // bulk-delete test the same key checks all rows when none are checked.
        Do("key ctrl+a");
        Assert.Equal("BtnBulkDel: BULK DEL", Line(Show(), "BtnBulkDel"));
    }

    [Fact]
    public void PinnedSavesComeFirstUntilUnpinned()
    {
        var s = WithSaves(3);
        Do($"click {s[0]}/PinBtn");
        string screen = Show();
        // The pinned s[0] floats to the top and the rest stay newest first; unpinning puts s[0]
        // back last.
        Assert.Equal(new[] { s[0], s[2], s[1] }, Rows(screen));
        Assert.Contains("Header: ★ R.E.P.O.", screen);
        Do($"click {s[0]}/PinBtn");
        Assert.Equal(new[] { s[2], s[1], s[0] }, Rows(Show()));
    }

    [Fact]
    public void ArrowsMoveSavesInTheCustomOrder()
    {
        var s = WithSaves(3);
        // From s[2], s[1], s[0], moving s[1] up gives s[1], s[2], s[0] and switches the sort to
        // CUSTOM.
        Do($"click {s[1]}/MoveUpBtn");
        string screen = Show();
        Assert.Equal(new[] { s[1], s[2], s[0] }, Rows(screen));
        Assert.Equal("BtnSort: SORT: CUSTOM", Line(screen, "BtnSort"));
        // s[1] is already at the top, so moving it up changes nothing; s[2] down then gives s[1],
        // s[0], s[2].
        Do($"click {s[1]}/MoveUpBtn", $"click {s[2]}/MoveDownBtn");
        Assert.Equal(new[] { s[1], s[0], s[2] }, Rows(Show()));
    }

    [Fact]
    public void SortPickerAndRightClickChangeTheOrder()
    {
        var s = WithSaves(3);
        // s[0] is played twice and s[2] once, so by level the expected order is s[0], s[2], s[1].
        Do($"play {s[0]}", $"play {s[0]}", $"play {s[2]}", "click BtnSort");
        Assert.Equal("SortOpt_CustomOrder: Custom Order (▲▼)", Line(Show(), "SortOpt_CustomOrder"));
        Do("click SortOpt_LevelDesc");
        string screen = Show();
        // Choosing an option is expected to close the picker, so its option line is gone.
        Assert.Null(Line(screen, "SortOpt_LevelDesc"));
        Assert.Equal(new[] { s[0], s[2], s[1] }, Rows(screen));
        // A right-click on the sort button flips the direction to LV LOW, which reverses the rows.
        Do("rclick BtnSort");
        screen = Show();
        Assert.Equal("BtnSort: SORT: LV LOW", Line(screen, "BtnSort"));
        Assert.Equal(new[] { s[1], s[2], s[0] }, Rows(screen));
    }

    [Fact]
    public void SearchFindsTeamsAndClears()
    {
        var s = WithSaves(3);
        // f2 on the selected s[1] takes the typed team name. The search box then gets squad in
        // lower case, which must still find Alpha Squad.
        Do($"click {s[1]}", "key f2", "type Alpha Squad", "click BtnSearch", "type squad");
        string screen = Show();
        Assert.Equal(new[] { s[1] }, Rows(screen));
        // While a search is active the button shows the query with ×, and clicking it again clears
        // the search.
        Assert.Equal("BtnSearch: FIND:squad×", Line(screen, "BtnSearch"));
        Do("click BtnSearch");
        Assert.Equal(3, Rows(Show()).Length);
    }

    [Fact]
    public void BulkDeleteKeepsPinnedSavesAndRefusesWhenAllArePinned()
    {
        var s = WithSaves(3);
        // Pin s[0], check every row with ctrl+a, then ask for a bulk delete.
        Do($"click {s[0]}/PinBtn", "key ctrl+a", "click BtnBulkDel");
        Assert.Contains("(*1 ★ Pinned save(s) will be kept safe)", Show());
        Do("yes");
        // Saves() reads the folders on disk, so this checks that the unpinned saves are really
        // gone.
        Assert.Equal(new[] { s[0] }, Saves());
        Assert.Equal(new[] { s[0] }, Rows(Show()));
        // Only the pinned save is left. Delete raises the Pinned Protected popup, and confirming
        // it still deletes nothing.
        Do("key delete");
        Assert.Contains("PopUp: Pinned Protected", Show());
        Do("yes");
        Assert.Equal(new[] { s[0] }, Saves());
    }

    [Fact]
    public void CopyMakesARenamedFolderWithTheCategory()
    {
        var s = WithSaves(1);
        Do("click AddCat", "type Work", "click TabAll", $"rclick {s[0]}", "click PickCat_0", $"click {s[0]}", "click BtnDuplicate");
        // The copy is the one folder that is not s[0].
        string copy = Saves().Single(f => f != s[0]);
        // The copied folder holds just its primary file, named after the new folder.
        Assert.Equal(new[] { copy + ".es3" }, Directory.GetFiles(Path.Combine(SavesRoot, copy)).Select(Path.GetFileName));
        string screen = Show();
        Assert.Contains("Header: [Work] R.E.P.O. (Copy)", screen);
        // Work counts 2, so the copy is expected to take the source's category.
        Assert.Equal("UserCat_0: Work (2)", Line(screen, "UserCat_0"));
    }

    [Fact]
    public void NewBlankSlotIsCreatedAndSelected()
    {
        WithSaves(0);
        // BtnNewSlot asks for a team name, and the typed text becomes the new slot's team.
        Do("click BtnNewSlot", "type Night Crew");
        string screen = Show();
        Assert.Single(Saves());
        Assert.Equal(Saves(), Rows(screen));
        Assert.Equal("InfoHeader: Night Crew", Line(screen, "InfoHeader"));
        Assert.Equal("Level: LEVEL 1", Line(screen, "Level"));
    }

    [Fact]
    public void SavesMoveToCategoriesAndBack()
    {
        var s = WithSaves(3);
        // s[0] and s[1] are checked, and PickCreate makes a new category from the typed name and
        // moves both saves into it.
        Do($"click {s[0]}/CheckBtn", $"click {s[1]}/CheckBtn", "click BtnMoveCat", "click PickCreate", "type Work");
        string screen = Show();
        // The new category is shown with both saves, and the checks are cleared.
        Assert.Equal(new[] { s[1], s[0] }, Rows(screen));
        Assert.Equal("BtnBulkDel: BULK DEL", Line(screen, "BtnBulkDel"));
        // PickUncat takes s[1] out of Work, so only s[0] stays in the open category.
        Do($"rclick {s[1]}", "click PickUncat");
        Assert.Equal(new[] { s[0] }, Rows(Show()));
        Do("click AddCat", "type Fun", "click TabAll", $"rclick {s[2]}");
        // With nothing checked, a right-click moves just the clicked save, so the picker title
        // counts 1.
        Assert.Contains("PickerTitle: Move 1 Save(s) To Category", Show());
        // Fun was created second, so it is at index 1 in both the picker and the tabs.
        Do("click PickCat_1", "click UserCat_1");
        Assert.Equal(new[] { s[2] }, Rows(Show()));
    }

    [Fact]
    public void RenamingATeamKeepsItsDate()
    {
        var s = WithSaves(1);
        string file = Path.Combine(SavesRoot, s[0], s[0] + ".es3");
        // The write time is taken before the rename so the test can show that renaming the team
        // leaves it as it was.
        var written = File.GetLastWriteTimeUtc(file);
        Do($"click {s[0]}", "click BtnRenameSave");
        Assert.Contains("Input: R.E.P.O.", Show());
        Do("type Blue Team");
        Assert.Equal("Header: Blue Team", Line(Show(), "Header"));
        Assert.Equal(written, File.GetLastWriteTimeUtc(file));
    }

    [Fact]
    public void GuideBarShowsTheHintUnderThePointer()
    {
        var s = WithSaves(2);
        Do("hover BtnSort");
        Assert.Equal("SaveOrganizer_GuideBar: Open 1-click Sort Menu (9 sort modes)", Line(Show(), "SaveOrganizer_GuideBar"));
        Do($"hover {s[0]}/PinBtn");
        Assert.Equal("SaveOrganizer_GuideBar: ★ Pin: Floats save to top & protects it from Bulk Delete", Line(Show(), "SaveOrganizer_GuideBar"));
        // Checks made before reopen are expected not to carry over, so only s[1] counts once the
        // organizer is shown again.
        Do($"click {s[0]}/CheckBtn", "reopen", $"click {s[1]}/CheckBtn", "hover TabAll", "hover TabAll");
        Assert.Contains("✓ 1 selected", Line(Show(), "SaveOrganizer_GuideBar"));
    }

    [Fact]
    public void SaveSlotCapRefusesNewGamesAndShowsInTheBadge()
    {
        WithSaves(2);
        // With no cap set, the badge shows ∞ as its limit.
        Assert.Equal("SlotBadge: SLOTS 2/∞", Line(Show(), "SlotBadge"));
        // A cap of 2 equals the saves already there, so the next new game must be refused with the
        // Save Limit popup and no third save.
        Plugin.MaxSaveSlots.Value = 2;
        Do("reopen", "new-game");
        string screen = Show();
        Assert.Equal("SlotBadge: SLOTS 2/2", Line(screen, "SlotBadge"));
        Assert.Contains("PopUp: Save Limit", screen);
        Assert.Equal(2, Saves().Length);
    }

    [Fact]
    public void SaveGameKeepsTheConfiguredNumberOfBackups()
    {
        var s = WithSaves(1);
        for (int i = 0; i < 5; i++)
            Do($"play {s[0]}");
        // Each of the five plays leaves one backup.
        Assert.Equal(5, StatsManager.instance.SaveFileGetBackups(s[0], SavesRoot).Count);
        Plugin.MaxBackupsPerSave.Value = 2;
        Do($"play {s[0]}");
        // After the cap drops to 2, the sixth play keeps only the two newest backups, listed
        // newest first.
        Assert.Equal(new[] { s[0] + "_BACKUP6", s[0] + "_BACKUP5" }, StatsManager.instance.SaveFileGetBackups(s[0], SavesRoot));
    }

    [Fact]
    public void NewRunJoinsTheActiveCategory()
    {
        WithSaves(1);
        // Creating Work opens it, and the run started next is expected to join it.
        Do("click AddCat", "type Work", "new-game");
        string screen = Show();
        Assert.Equal("UserCat_0: Work (1)", Line(screen, "UserCat_0"));
        // The test takes the second entry of Saves() as the new run.
        Assert.Equal(new[] { Saves()[1] }, Rows(screen));
    }

    [Fact]
    public void GamesOwnDeleteRestoreAndDetailsKeepTheOrganizerInStep()
    {
        var s = WithSaves(2);
        // s[0] gets two plays and a pin and is selected before the game's own restore-save runs on
        // it.
        Do($"play {s[0]}", $"play {s[0]}", $"click {s[0]}/PinBtn", $"click {s[0]}", "restore-save");
        string screen = Show();
        Assert.Contains("Level: LEVEL 2", screen);
        Assert.Contains("Header: ★ R.E.P.O.", screen);
        // The game's own delete removes the selected s[0]; the organizer must drop its row and its
        // pin.
        Do("delete-game");
        screen = Show();
        Assert.Equal(new[] { s[1] }, Rows(screen));
        Assert.Equal("TabPinned: ★ (0)", Line(screen, "TabPinned"));
        Assert.False(Plugin.GetSharedCatalog().IsPinned(s[0]));
    }

    [Fact]
    public void JapaneseTextsFollowTheLocaleOrTheSetting()
    {
        WithSaves(1);
        // Auto language mode follows the game locale, so ja is expected to give Japanese tab
        // labels.
        SemiFunc.localeCode = "ja";
        Do("reopen");
        Assert.Equal("TabAll: すべて (1)", Line(Show(), "TabAll"));
        // An explicit English setting wins over the Japanese locale.
        Plugin.LanguageMode.Value = LanguageOption.English;
        Do("reopen");
        Assert.Equal("TabAll: ALL (1)", Line(Show(), "TabAll"));
    }

    [Fact]
    public void CatalogAndSettingsSurviveARestart()
    {
        // The directory is named by process id and removed first, so every run starts with no
        // saves, catalog or config.
        string dir = Path.Combine(Path.GetTempPath(), "reposaveorganizer-restart-" + System.Environment.ProcessId);
        if (Directory.Exists(dir))
            Directory.Delete(dir, true);
        // The first run makes two saves, creates Work and sorts by name; after loading it must
        // print nothing.
        string first = StartHost(dir, "new-game", "new-game", "click AddCat", "type Work", "click TabAll", "click BtnSort", "click SortOpt_NameAsc");
        Assert.Equal("", first.Trim());
        // Min picks the first folder name in ordinal order, so the later runs address the same
        // save.
        string folder = Directory.GetDirectories(Path.Combine(dir, "saves")).Select(Path.GetFileName).Min();
        // The config file is replaced between runs, so the next host start reads MaxSaveSlots = 5
        // from it.
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "lorrato.reposaveorganizer.cfg"), "[General]\nMaxSaveSlots = 5\n");
        // The second run pins that save and files it under Work, index 0.
        StartHost(dir, $"click {folder}/PinBtn", $"rclick {folder}", "click PickCat_0");
        string screen = StartHost(dir, "show");
        // The third run only shows the screen: pin, category, sort and slot cap must all have been
        // kept by the earlier runs.
        Assert.Contains("Header: ★ [Work] R.E.P.O.", screen);
        Assert.Contains("BtnSort: SORT: NAME", screen);
        Assert.Contains("SlotBadge: SLOTS 2/5", screen);
    }

    /// <summary>Starts the host in a process of its own with these commands; what it printed after loading.</summary>
    private static string StartHost(string dir, params string[] commands)
    {
        // Host.dll is run with dotnet from the test output folder, with dir as its one argument.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(System.AppContext.BaseDirectory, "Host.dll")}\" \"{dir}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using var process = Process.Start(start);
        // The commands go one per line, followed by quit so the host exits.
        process.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
        // Output is read to the end before waiting for exit, because a full output pipe could
        // otherwise block the host and the wait.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        // Lines starting with [Info: are dropped, so only the screen text is compared.
        return string.Join("\n", output.Split('\n').Where(l => !l.StartsWith("[Info:")));
    }
}
