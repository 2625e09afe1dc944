/*
 * Tests the core classes the organizer rests on by calling them directly. SaveFolderOperations
 * works inside a fresh temporary folder, and Es3SaveHelper works on saves made through Game after
 * Game.Fresh. SaveManagerCatalog is built over a catalog.json in that folder, so building a second
 * one reads back what the first one wrote. SaveSelectionModel is checked against a fixed list of
 * visible rows, and SaveManagerLocalization against the static Plugin.LanguageMode and
 * SemiFunc.localeCode. xUnit makes a new instance per test, so each test gets its own folder from
 * the constructor, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lorrato.RepoSaveOrganizer;
using Lorrato.RepoSaveOrganizer.Core;
using Xunit;

namespace RepoSaveOrganizer.Tests;

/// <summary>The rules the organizer's jobs rest on: folder names and copies, save files, the catalog, the selection, the language.</summary>
public class RuleTests : IDisposable
{
    /// <summary>
    /// The N-format Guid makes the folder name unique for each test instance.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), "reposaveorganizer-rules-" + Guid.NewGuid().ToString("N"));

    public RuleTests() => Directory.CreateDirectory(temp);

    public void Dispose() => Directory.Delete(temp, true);

    private static readonly DateTime Stamp = new DateTime(2020, 1, 2, 3, 4, 5);
    /// <summary>
    /// StampName is the folder name the tests expect from Stamp: the prefix, then year, month, day,
    /// hour, minute and second, each zero-padded and joined by underscores.
    /// </summary>
    private const string StampName = "REPO_SAVE_2020_01_02_03_04_05";

    /// <summary>
    /// Only folder, team and write ticks are set; the ticks stand for the save date in date orders.
    /// </summary>
    private static SaveSummary S(string folder, string team, long ticks = 0) =>
        new SaveSummary { FolderName = folder, TeamName = team, LastWriteUtcTicks = ticks };

    private static string[] Folders(IEnumerable<SaveSummary> list) => list.Select(s => s.FolderName).ToArray();

    // ---- SaveFolderOperations ----

    [Fact]
    public void UnsafeFolderNamesAreRejectedAndAPlainOneAccepted()
    {
        // Rejected: a parent reference, a path separator, a colon and a name that is only spaces.
        Assert.False(SaveFolderOperations.IsSafeSaveFolderName(".."));
        Assert.False(SaveFolderOperations.IsSafeSaveFolderName("a/b"));
        Assert.False(SaveFolderOperations.IsSafeSaveFolderName("a:b"));
        Assert.False(SaveFolderOperations.IsSafeSaveFolderName("   "));
        Assert.True(SaveFolderOperations.IsSafeSaveFolderName(StampName));
    }

    [Fact]
    public void ResolvingRefusesAnEscapeToASiblingAndStaysUnderARootWithATrailingSeparator()
    {
        string root = Path.Combine(temp, "Saves");
        // ../Saves2 resolves to a sibling whose path starts with the same text as the root, so the
        // check must end at a separator. A refusal gives an empty path.
        Assert.False(SaveFolderOperations.TryResolveSaveSubdirectory(root, "../Saves2", out string escaped));
        Assert.Equal("", escaped);
        // A root given with a trailing separator must still accept a plain child.
        Assert.True(SaveFolderOperations.TryResolveSaveSubdirectory(root + Path.DirectorySeparatorChar, "a", out string inside));
        Assert.Equal(Path.Combine(Path.GetFullPath(root), "a"), inside);
    }

    [Fact]
    public void AUniqueFolderNameTakesTheTimestampThenTheSecondSuffix()
    {
        Assert.Equal(StampName, SaveFolderOperations.GenerateUniqueSaveFolderName(temp, Stamp));
        Directory.CreateDirectory(Path.Combine(temp, StampName));
        // Once the stamped name exists as a folder, the next name tried adds _02.
        Assert.Equal(StampName + "_02", SaveFolderOperations.GenerateUniqueSaveFolderName(temp, Stamp));
    }

    [Fact]
    public void ADuplicateRenamesWhatStartsWithTheSourceNameAndAMissingSourceGivesNull()
    {
        string src = Path.Combine(temp, "SRC");
        Directory.CreateDirectory(Path.Combine(src, "SRC_mods"));
        File.WriteAllText(Path.Combine(src, "SRC.es3"), "p");
        File.WriteAllText(Path.Combine(src, "SRC_BACKUP1.es3"), "b");
        File.WriteAllText(Path.Combine(src, "notes.txt"), "n");
        File.WriteAllText(Path.Combine(src, "SRC_mods", "SRC_x.dat"), "x");
        string called = null;

        // The callback is expected to get the new folder's name.
        string copy = SaveFolderOperations.DuplicateSaveDirectory(temp, "SRC", Stamp, (name, _) => called = name);

        Assert.Equal(StampName, copy);
        Assert.Equal(StampName, called);
        string dst = Path.Combine(temp, copy);
        // Files whose names start with SRC are renamed to start with the copy's name, notes.txt
        // keeps its name, and the sort is ordinal so the expected order is fixed.
        Assert.Equal(new[] { copy + ".es3", copy + "_BACKUP1.es3", "notes.txt" },
            Directory.GetFiles(dst).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
        Assert.Equal("b", File.ReadAllText(Path.Combine(dst, copy + "_BACKUP1.es3")));
        // Names inside subfolders are renamed the same way.
        Assert.True(File.Exists(Path.Combine(dst, copy + "_mods", copy + "_x.dat")));
        Assert.True(File.Exists(Path.Combine(src, "SRC.es3")));
        // A source folder that does not exist gives null rather than a copy.
        Assert.Null(SaveFolderOperations.DuplicateSaveDirectory(temp, "GONE", Stamp));
    }

    // ---- Es3SaveHelper ----

    [Fact]
    public void WithoutThePrimaryFileTheSummaryComesFromTheNewestBackupButIsNotValid()
    {
        Game.Fresh();
        Game.Do("new-game");
        string folder = Game.Saves()[0];
        // Two plays leave backups; deleting the primary file then forces the summary to come from
        // them.
        Game.Do($"play {folder}", $"play {folder}");
        File.Delete(Path.Combine(Game.SavesRoot, folder, folder + ".es3"));

        SaveSummary s = Es3SaveHelper.ReadSummary(folder, Es3SaveHelper.GetBackups(folder));

        // These figures are what the newest backup is expected to hold.
        Assert.Equal((1, 15, 40, 600f), (s.Level, s.Currency, s.TotalHaul, s.TimePlayed));
        Assert.Equal(2, s.BackupCount);
        Assert.False(s.IsValid);
    }

    [Fact]
    public void ARenameIsReadBackThoughTheFileKeepsItsSizeAndWriteTime()
    {
        Game.Fresh();
        Game.Do("new-game");
        string folder = Game.Saves()[0];
        string es3 = Path.Combine(Game.SavesRoot, folder, folder + ".es3");
        Assert.True(Es3SaveHelper.RenameSaveTeam(folder, "Alpha001"));
        SaveSummary before = Es3SaveHelper.ReadSummary(folder);
        Assert.Equal("Alpha001", before.TeamName);
        // The size is taken so the second rename can be shown to keep the same length.
        long size = new FileInfo(es3).Length;

        // Same length: only the cache invalidation can make the new name show.
        Assert.True(Es3SaveHelper.RenameSaveTeam(folder, "  Bravo002 "));

        SaveSummary after = Es3SaveHelper.ReadSummary(folder);
        Assert.Equal("Bravo002", after.TeamName);
        Assert.Equal(size, new FileInfo(es3).Length);
        // The write ticks must not change between the two renames.
        Assert.Equal(before.LastWriteUtcTicks, after.LastWriteUtcTicks);
        Assert.True(after.IsValid);
    }

    [Fact]
    public void ALongTeamNameIsCutTo60AndABlankOneRefused()
    {
        Game.Fresh();
        Game.Do("new-game");
        string folder = Game.Saves()[0];
        // The name is 64 characters; cutting it to 60 keeps the 59 x's and the y.
        string name = new string('x', 59) + "yZZZZ";

        Assert.True(Es3SaveHelper.RenameSaveTeam(folder, name));
        Assert.Equal(name.Substring(0, 60), Es3SaveHelper.ReadSummary(folder).TeamName);
        // A blank name is refused and leaves the saved name unchanged.
        Assert.False(Es3SaveHelper.RenameSaveTeam(folder, "   "));
        Assert.Equal(name.Substring(0, 60), Es3SaveHelper.ReadSummary(folder).TeamName);
    }

    [Fact]
    public void ABlankSlotReadsBackItsTeamLevelZeroAndValid()
    {
        Game.Fresh();
        // The name given has spaces around it; it must come back trimmed, at level 0 and valid.
        string folder = Es3SaveHelper.CreateBlankSaveSlot("  Night Crew ");

        Assert.Equal(new[] { folder }, Game.Saves());
        SaveSummary s = Es3SaveHelper.ReadSummary(folder);
        Assert.Equal("Night Crew", s.TeamName);
        Assert.Equal(0, s.Level);
        Assert.True(s.IsValid);
    }

    // ---- SaveManagerCatalog ----

    private SaveManagerCatalog Catalog() => new SaveManagerCatalog(Path.Combine(temp, "cfg", "catalog.json"));

    [Fact]
    public void EachFilterKindShowsAndCountsItsSaves()
    {
        var c = Catalog();
        var work = c.CreateCategory("Work");
        // By ticks the newest-first order is a, b, c. The pin is given as B, so folder matching
        // must ignore case.
        var saves = new[] { S("a", "A", 3), S("b", "B", 2), S("c", "C", 1) };
        c.AssignCategory(new[] { "a" }, work.Id);
        c.TogglePin("B");

        // The pinned b goes first, then a and c by date.
        Assert.Equal(new[] { "b", "a", "c" }, Folders(c.FilterAndSort(saves, "")));
        Assert.Equal(3, c.CountForFilter(saves, CategoryFilterKind.All));
        c.SetFilter(CategoryFilterKind.Pinned, null);
        // A null search acts like an empty one.
        Assert.Equal(new[] { "b" }, Folders(c.FilterAndSort(saves, null)));
        Assert.Equal(1, c.CountForFilter(saves, CategoryFilterKind.Pinned));
        c.SetFilter(CategoryFilterKind.Uncategorized, null);
        Assert.Equal(new[] { "b", "c" }, Folders(c.FilterAndSort(saves, "")));
        Assert.Equal(2, c.CountForFilter(saves, CategoryFilterKind.Uncategorized));
        // The category id is passed in upper case and must still match.
        c.SetFilter(CategoryFilterKind.Category, work.Id.ToUpperInvariant());
        Assert.Equal(new[] { "a" }, Folders(c.FilterAndSort(saves, "")));
        Assert.Equal(1, c.CountForFilter(saves, CategoryFilterKind.Category, work.Id));
        // An id no category has makes the filter fall back to All.
        c.SetFilter(CategoryFilterKind.Category, "nope");
        Assert.Equal(CategoryFilterKind.All, c.Data.ActiveFilterKind);
    }

    [Fact]
    public void SearchMatchesTeamOrCategoryNameIgnoringCase()
    {
        var c = Catalog();
        var cat = c.CreateCategory("Speedruns");
        var saves = new[] { S("a", "Night Owls", 2), S("b", "Day Crew", 1), S("c", "Other", 0) };
        c.AssignCategory(new[] { "b" }, cat.Id);

        // The search text is trimmed and matched in any case against team names.
        Assert.Equal(new[] { "a" }, Folders(c.FilterAndSort(saves, " OWL ")));
        // b matches through its category's name, not its team.
        Assert.Equal(new[] { "b" }, Folders(c.FilterAndSort(saves, "speedRUN")));
        Assert.Empty(c.FilterAndSort(saves, "zzz"));
    }

    [Fact]
    public void PinnedSavesComeFirstInASortMode()
    {
        var c = Catalog();
        c.SetSortMode(SaveSortMode.NameAsc, null);
        c.TogglePin("z");
        var saves = new[] { S("a", "Bob"), S("z", "Zed"), S("m", "Amy") };

        // The pinned z leads; the rest go by team name, Amy (folder m) before Bob (folder a).
        Assert.Equal(new[] { "z", "m", "a" }, Folders(c.FilterAndSort(saves, "")));
    }

    [Fact]
    public void SwitchingToCustomOrderKeepsTheRowsWhereTheyWere()
    {
        var c = Catalog();
        var saves = new[] { S("a", "A", 1), S("b", "B", 3), S("c", "C", 2) };
        List<SaveSummary> shown = c.FilterAndSort(saves, "");
        // b, c, a is newest first by ticks 3, 2, 1.
        Assert.Equal(new[] { "b", "c", "a" }, Folders(shown));

        // Passing the shown list seeds the custom order, so the rows stay as they were.
        c.SetSortMode(SaveSortMode.CustomOrder, shown);

        Assert.Equal(new[] { "b", "c", "a" }, Folders(c.FilterAndSort(saves, "")));
    }

    [Fact]
    public void MovingStopsAtBothEndsAndAtThePinnedEdgeAndSwapsInTheMiddle()
    {
        var c = Catalog();
        var saves = new[] { S("a", "A", 1), S("b", "B", 3), S("c", "C", 2), S("d", "D", 0) };
        c.TogglePin("d");
        List<SaveSummary> shown = c.FilterAndSort(saves, "");
        // The pinned d is first, then b, c, a by ticks.
        Assert.Equal(new[] { "d", "b", "c", "a" }, Folders(shown));

        // These four moves are refused: d up at the top, a down at the bottom, and d down or b up,
        // each of which would cross the edge between pinned and unpinned rows.
        Assert.False(c.MoveSaveInVisibleOrder(shown, saves, "d", -1));
        Assert.False(c.MoveSaveInVisibleOrder(shown, saves, "a", +1));
        Assert.False(c.MoveSaveInVisibleOrder(shown, saves, "d", +1));
        Assert.False(c.MoveSaveInVisibleOrder(shown, saves, "b", -1));
        // Refused moves leave the sort mode and the empty custom order alone.
        Assert.Equal(SaveSortMode.DateDesc, c.Data.SortMode);
        Assert.Empty(c.Data.CustomOrder);
        // c moves up past b, giving d, c, b, a, and the sort switches to CustomOrder.
        Assert.True(c.MoveSaveInVisibleOrder(shown, saves, "c", -1));

        Assert.Equal(SaveSortMode.CustomOrder, c.Data.SortMode);
        Assert.Equal(new[] { "d", "c", "b", "a" }, Folders(c.FilterAndSort(saves, "")));
    }

    [Fact]
    public void DeletingACategoryUncategorizesItsSavesAndDropsItsFilter()
    {
        var c = Catalog();
        var cat = c.CreateCategory("Old");
        var saves = new[] { S("a", "A"), S("b", "B") };
        c.AssignCategory(new[] { "a", "b" }, cat.Id);
        c.SetFilter(CategoryFilterKind.Category, cat.Id);

        Assert.True(c.DeleteCategory(cat.Id));

        Assert.Null(c.GetSaveCategory("a"));
        Assert.Empty(c.Data.SaveCategoryIds);
        // The filter pointed at the deleted category, so it falls back to All with no category id.
        Assert.Equal(CategoryFilterKind.All, c.Data.ActiveFilterKind);
        Assert.Null(c.Data.ActiveCategoryId);
        Assert.Equal(2, c.CountForFilter(saves, CategoryFilterKind.Uncategorized));
    }

    [Fact]
    public void AReloadedCatalogKeepsCategoriesPinsAndSortMode()
    {
        var c = Catalog();
        var cat = c.CreateCategory("Keep");
        c.AssignCategory(new[] { "Save_A" }, cat.Id);
        c.TogglePin("Save_B");
        c.SetSortMode(SaveSortMode.LevelAsc, null);

        // A second catalog over the same file reads back what the first one saved.
        var again = Catalog();

        Assert.Equal(new[] { "Keep" }, again.GetCategories().Select(k => k.Name).ToArray());
        // The saves are looked up in a different case than they were stored in.
        Assert.Equal(cat.Id, again.GetSaveCategory("save_a")?.Id);
        Assert.True(again.IsPinned("SAVE_B"));
        Assert.Equal(SaveSortMode.LevelAsc, again.Data.SortMode);
    }

    // ---- SaveSelectionModel ----

    private static readonly List<string> Rows = new List<string> { "a", "b", "c", "d", "e" };

    [Fact]
    public void ShiftChecksEveryVisibleRowFromTheLastClickedOneEitherWay()
    {
        var down = new SaveSelectionModel();
        // Toggle takes the save, whether shift is held, and the visible rows; b is a plain click
        // and d a shift-click.
        down.Toggle("b", false, Rows);
        down.Toggle("d", true, Rows);
        Assert.Equal(new[] { "b", "c", "d" }, down.CheckedSaves);

        var up = new SaveSelectionModel();
        // The anchor is given as D in upper case, and the range must still reach down to b.
        up.Toggle("D", false, Rows);
        up.Toggle("b", true, Rows);
        Assert.True(new[] { "b", "c", "d" }.All(up.IsChecked));
        Assert.False(up.IsChecked("a") || up.IsChecked("e"));
    }

    [Fact]
    public void ShiftWithTheLastClickedRowHiddenFlipsOnlyTheRow()
    {
        var m = new SaveSelectionModel();
        // Row x is clicked while visible, but it is not in Rows when d is shift-clicked, so d
        // alone is flipped and x stays checked.
        m.Toggle("x", false, new List<string> { "x", "a" });
        m.Toggle("d", true, Rows);
        Assert.Equal(new[] { "x", "d" }, m.CheckedSaves);
    }

    [Fact]
    public void PruningDropsCheckedSavesThatAreGoneAndTheirAnchor()
    {
        var m = new SaveSelectionModel();
        m.Toggle("a", false, Rows);
        m.Toggle("c", false, Rows);

        // c is not in the set of saves still present, so it is unchecked. It was the last clicked
        // row, so it is no longer the anchor either.
        m.PruneMissing(new HashSet<string>(new[] { "A", "e" }, StringComparer.OrdinalIgnoreCase));

        Assert.Equal(new[] { "a" }, m.CheckedSaves);
        // With no anchor, the shift-click checks only e; had c still been the anchor, c, d and e
        // would be checked.
        m.Toggle("e", true, Rows);
        Assert.Equal(new[] { "a", "e" }, m.CheckedSaves);
    }

    [Fact]
    public void AllVisibleCheckedIsFalseForAnEmptyList()
    {
        var m = new SaveSelectionModel();
        // An empty list gives false rather than the vacuous true.
        Assert.False(m.AreAllVisibleChecked(new List<string>()));
        m.SelectAllVisible(Rows);
        Assert.True(m.AreAllVisibleChecked(Rows));
    }

    // ---- SaveManagerLocalization ----

    [Fact]
    public void AnExplicitLanguageWinsOverTheGameLocale()
    {
        Game.Fresh();
        try
        {
            // The locale says Japanese, but the explicit English setting decides.
            SemiFunc.localeCode = "ja-JP";
            Plugin.LanguageMode.Value = LanguageOption.English;
            Assert.False(SaveManagerLocalization.IsJapanese());
            SemiFunc.localeCode = "en";
            Plugin.LanguageMode.Value = LanguageOption.Japanese;
            Assert.True(SaveManagerLocalization.IsJapanese());
        }
        finally
        {
            // Both values are static, so they are put back for the tests that follow.
            Plugin.LanguageMode.Value = LanguageOption.Auto;
            SemiFunc.localeCode = "en";
        }
    }

    [Fact]
    public void AutoFollowsTheGameLocale()
    {
        Game.Fresh();
        try
        {
            // The test expects the locale not to be Japanese at the start.
            Assert.False(SaveManagerLocalization.IsJapanese());
            // A locale with a region, ja-JP, still counts as Japanese.
            SemiFunc.localeCode = "ja-JP";
            Assert.True(SaveManagerLocalization.IsJapanese());
        }
        finally
        {
            SemiFunc.localeCode = "en";
        }
    }
}
