using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Lorrato.RepoSaveOrganizer.Core
{
    // Categories, pins, manual order, filter and sort mode of the save list, kept in one JSON
    // file that is rewritten on every change. Folder names and category ids ignore case.
    public class SaveManagerCatalog
    {
        // New categories take these colours in turn; CycleCategoryColor steps through them.
        private static readonly string[] Palette =
        {
            "4FC3F7", "81C784", "FFB74D", "E57373", "BA68C8", "FFD54F", "4DB6AC", "F06292"
        };

        private static readonly SaveSortMode[] SortModes = (SaveSortMode[])Enum.GetValues(typeof(SaveSortMode));

        private readonly string filePath;

        public SaveManagerCatalog(string filePath)
        {
            this.filePath = filePath;
            Data = Load(filePath) ?? new SaveManagerCatalogData();
        }

        public SaveManagerCatalogData Data { get; private set; }

        public IReadOnlyList<SaveCategory> GetCategories()
        {
            return new ReadOnlyCollection<SaveCategory>(Data.Categories);
        }

        public SaveCategory FindCategory(string categoryId)
        {
            if (string.IsNullOrEmpty(categoryId))
            {
                return null;
            }
            return Data.Categories.FirstOrDefault(c => string.Equals(c.Id, categoryId, StringComparison.OrdinalIgnoreCase));
        }

        public SaveCategory CreateCategory(string name)
        {
            var category = new SaveCategory
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                Name = name.Trim(),
                ColorHex = Palette[Data.Categories.Count % Palette.Length]
            };
            Data.Categories.Add(category);
            Save();
            return category;
        }

        public bool RenameCategory(string categoryId, string name)
        {
            SaveCategory category = FindCategory(categoryId);
            if (category == null || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            category.Name = name.Trim();
            Save();
            return true;
        }

        // A colour outside the palette (e.g. edited by hand) restarts at the first one.
        public bool CycleCategoryColor(string categoryId)
        {
            SaveCategory category = FindCategory(categoryId);
            if (category == null)
            {
                return false;
            }
            int index = Array.FindIndex(Palette, p => string.Equals(p, category.ColorHex, StringComparison.OrdinalIgnoreCase));
            category.ColorHex = Palette[(index + 1) % Palette.Length];
            Save();
            return true;
        }

        // Saves in the category become uncategorized, and a filter on it goes back to All.
        public bool DeleteCategory(string categoryId)
        {
            SaveCategory category = FindCategory(categoryId);
            if (category == null)
            {
                return false;
            }
            Data.Categories.Remove(category);

            var orphaned = Data.SaveCategoryIds
                .Where(kv => string.Equals(kv.Value, category.Id, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key)
                .ToList();
            foreach (string folderName in orphaned)
            {
                Data.SaveCategoryIds.Remove(folderName);
            }

            if (Data.ActiveFilterKind == CategoryFilterKind.Category
                && string.Equals(Data.ActiveCategoryId, category.Id, StringComparison.OrdinalIgnoreCase))
            {
                Data.ActiveFilterKind = CategoryFilterKind.All;
                Data.ActiveCategoryId = null;
            }
            Save();
            return true;
        }

        // A Category filter on a null or unknown id falls back to All; other kinds keep no id.
        public void SetFilter(CategoryFilterKind kind, string categoryId)
        {
            string activeId = null;
            if (kind == CategoryFilterKind.Category)
            {
                SaveCategory category = FindCategory(categoryId);
                if (category == null)
                {
                    kind = CategoryFilterKind.All;
                }
                else
                {
                    activeId = category.Id;
                }
            }
            Data.ActiveFilterKind = kind;
            Data.ActiveCategoryId = activeId;
            Save();
        }

        // A null or empty id makes the saves uncategorized. An unknown id changes nothing.
        public void AssignCategory(IEnumerable<string> saveFolders, string categoryId)
        {
            SaveCategory category = null;
            if (!string.IsNullOrEmpty(categoryId))
            {
                category = FindCategory(categoryId);
                if (category == null)
                {
                    return;
                }
            }

            foreach (string folderName in saveFolders)
            {
                if (category == null)
                {
                    Data.SaveCategoryIds.Remove(folderName);
                }
                else
                {
                    Data.SaveCategoryIds[folderName] = category.Id;
                }
            }
            Save();
        }

        // Null for an uncategorized save, including one still mapped to a deleted category.
        public SaveCategory GetSaveCategory(string saveFolder)
        {
            if (string.IsNullOrEmpty(saveFolder) || !Data.SaveCategoryIds.TryGetValue(saveFolder, out string categoryId))
            {
                return null;
            }
            return FindCategory(categoryId);
        }

        public void TogglePin(string saveFolder)
        {
            if (string.IsNullOrWhiteSpace(saveFolder))
            {
                return;
            }
            if (!Data.PinnedSaves.Remove(saveFolder))
            {
                Data.PinnedSaves.Add(saveFolder);
            }
            Save();
        }

        public bool IsPinned(string saveFolder)
        {
            return !string.IsNullOrEmpty(saveFolder) && Data.PinnedSaves.Contains(saveFolder);
        }

        // The copy takes the source's category and pin state (not its manual-order place).
        public void CopySaveMetadata(string fromFolder, string toFolder)
        {
            SaveCategory category = GetSaveCategory(fromFolder);
            if (category != null)
            {
                Data.SaveCategoryIds[toFolder] = category.Id;
            }
            else
            {
                Data.SaveCategoryIds.Remove(toFolder);
            }

            if (IsPinned(fromFolder))
            {
                Data.PinnedSaves.Add(toFolder);
            }
            else
            {
                Data.PinnedSaves.Remove(toFolder);
            }
            Save();
        }

        // Forgets the category, pin and manual-order place of deleted saves.
        public void RemoveSaveMetadata(IEnumerable<string> saveFolders)
        {
            var removed = new HashSet<string>(saveFolders, StringComparer.OrdinalIgnoreCase);
            if (removed.Count == 0)
            {
                return;
            }
            foreach (string folderName in removed)
            {
                Data.SaveCategoryIds.Remove(folderName);
                Data.PinnedSaves.Remove(folderName);
            }
            Data.CustomOrder.RemoveAll(f => removed.Contains(f));
            Save();
        }

        // currentOrder is the list as shown on screen. Switching to CustomOrder starts the
        // manual order from it, so no row jumps.
        public void SetSortMode(SaveSortMode mode, IEnumerable<SaveSummary> currentOrder)
        {
            if (mode == SaveSortMode.CustomOrder && Data.SortMode != SaveSortMode.CustomOrder)
            {
                SeedCustomOrder(currentOrder);
            }
            Data.SortMode = mode;
            Save();
        }

        public void CycleSortMode(IEnumerable<SaveSummary> currentOrder)
        {
            int index = Array.IndexOf(SortModes, Data.SortMode);
            SetSortMode(SortModes[(index + 1) % SortModes.Length], currentOrder);
        }

        // Swaps the save with the visible row delta places away (-1 up, +1 down) in the manual
        // order, switching to CustomOrder first if needed. False when the save is not visible,
        // the target is past either end of the visible list, or only one of the two is pinned
        // (pinned rows always come first, so that swap could never show).
        public bool MoveSaveInVisibleOrder(IReadOnlyList<SaveSummary> visible, IEnumerable<SaveSummary> all, string saveFolder, int delta)
        {
            if (delta == 0)
            {
                return false;
            }
            int index = -1;
            for (int i = 0; i < visible.Count; i++)
            {
                if (string.Equals(visible[i].FolderName, saveFolder, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    break;
                }
            }
            int target = index + delta;
            if (index < 0 || target < 0 || target >= visible.Count
                || IsPinned(saveFolder) != IsPinned(visible[target].FolderName))
            {
                return false;
            }

            if (Data.SortMode != SaveSortMode.CustomOrder)
            {
                SeedCustomOrder(visible);
                Data.SortMode = SaveSortMode.CustomOrder;
            }

            // Saves missing from the manual order sort last by folder name; appending them in
            // that order gives each one a place without changing what is shown.
            var known = new HashSet<string>(Data.CustomOrder, StringComparer.OrdinalIgnoreCase);
            var missing = visible.Concat(all)
                .Where(s => !known.Contains(s.FolderName))
                .Select(s => s.FolderName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
            Data.CustomOrder.AddRange(missing);

            int a = Data.CustomOrder.FindIndex(f => string.Equals(f, saveFolder, StringComparison.OrdinalIgnoreCase));
            int b = Data.CustomOrder.FindIndex(f => string.Equals(f, visible[target].FolderName, StringComparison.OrdinalIgnoreCase));
            string swap = Data.CustomOrder[a];
            Data.CustomOrder[a] = Data.CustomOrder[b];
            Data.CustomOrder[b] = swap;
            Save();
            return true;
        }

        // Counts by filter only; the search query plays no part.
        public int CountForFilter(IEnumerable<SaveSummary> summaries, CategoryFilterKind kind, string categoryId = null)
        {
            return summaries.Count(s => MatchesFilter(s, kind, categoryId));
        }

        // The saves passing the active filter and the search, pinned first, each part in the
        // active sort mode's order and ties by folder name.
        public List<SaveSummary> FilterAndSort(IEnumerable<SaveSummary> summaries, string searchQuery)
        {
            var result = new List<SaveSummary>();
            string query = (searchQuery ?? "").Trim();
            foreach (SaveSummary summary in summaries)
            {
                if (MatchesFilter(summary, Data.ActiveFilterKind, Data.ActiveCategoryId)
                    && MatchesSearch(summary, query))
                {
                    result.Add(summary);
                }
            }

            var manualIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Data.CustomOrder.Count; i++)
            {
                if (!manualIndex.ContainsKey(Data.CustomOrder[i]))
                {
                    manualIndex[Data.CustomOrder[i]] = i;
                }
            }
            SaveSortMode mode = Data.SortMode;
            result.Sort((x, y) =>
            {
                // Pinned saves float to the top in every mode.
                int c = IsPinned(y.FolderName).CompareTo(IsPinned(x.FolderName));
                if (c == 0)
                {
                    c = CompareByMode(x, y, mode, manualIndex);
                }
                if (c == 0)
                {
                    c = StringComparer.OrdinalIgnoreCase.Compare(x.FolderName ?? "", y.FolderName ?? "");
                }
                return c;
            });
            return result;
        }

        private static int CompareByMode(SaveSummary x, SaveSummary y, SaveSortMode mode, Dictionary<string, int> manualIndex)
        {
            switch (mode)
            {
                case SaveSortMode.DateDesc:
                    return y.LastWriteUtcTicks.CompareTo(x.LastWriteUtcTicks);
                case SaveSortMode.DateAsc:
                    return x.LastWriteUtcTicks.CompareTo(y.LastWriteUtcTicks);
                case SaveSortMode.LevelDesc:
                    return y.Level.CompareTo(x.Level);
                case SaveSortMode.LevelAsc:
                    return x.Level.CompareTo(y.Level);
                case SaveSortMode.HaulDesc:
                    return y.TotalHaul.CompareTo(x.TotalHaul);
                case SaveSortMode.CurrencyDesc:
                    return y.Currency.CompareTo(x.Currency);
                case SaveSortMode.PlayTimeDesc:
                    return y.TimePlayed.CompareTo(x.TimePlayed);
                case SaveSortMode.NameAsc:
                    return StringComparer.OrdinalIgnoreCase.Compare(x.TeamName ?? "", y.TeamName ?? "");
                case SaveSortMode.CustomOrder:
                    // Saves not in the manual order come after all that are.
                    return ManualIndex(x, manualIndex).CompareTo(ManualIndex(y, manualIndex));
                default:
                    return 0;
            }
        }

        private static int ManualIndex(SaveSummary summary, Dictionary<string, int> manualIndex)
        {
            return summary.FolderName != null && manualIndex.TryGetValue(summary.FolderName, out int index) ? index : int.MaxValue;
        }

        private bool MatchesFilter(SaveSummary summary, CategoryFilterKind kind, string categoryId)
        {
            switch (kind)
            {
                case CategoryFilterKind.Pinned:
                    return IsPinned(summary.FolderName);
                case CategoryFilterKind.Uncategorized:
                    return GetSaveCategory(summary.FolderName) == null;
                case CategoryFilterKind.Category:
                    SaveCategory category = GetSaveCategory(summary.FolderName);
                    return category != null && string.Equals(category.Id, categoryId, StringComparison.OrdinalIgnoreCase);
                default:
                    return true;
            }
        }

        // The query is already trimmed; an empty one matches everything.
        private bool MatchesSearch(SaveSummary summary, string query)
        {
            if (query.Length == 0)
            {
                return true;
            }
            if ((summary.TeamName ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            SaveCategory category = GetSaveCategory(summary.FolderName);
            return category != null && (category.Name ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The new manual order is the given order, followed by saves already in the old manual
        // order that the given list does not contain (e.g. hidden by the filter).
        private void SeedCustomOrder(IEnumerable<SaveSummary> currentOrder)
        {
            var seeded = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string folderName in currentOrder.Select(s => s.FolderName).Concat(Data.CustomOrder))
            {
                if (!string.IsNullOrEmpty(folderName) && seen.Add(folderName))
                {
                    seeded.Add(folderName);
                }
            }
            Data.CustomOrder = seeded;
        }

        private static SaveManagerCatalogData Load(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // The new data's case-insensitive collections are filled, not replaced.
                    return JsonConvert.DeserializeObject<SaveManagerCatalogData>(File.ReadAllText(path));
                }
            }
            catch (Exception)
            {
                // An unreadable or malformed file gives an empty catalog.
            }
            return null;
        }

        // Writes the whole catalog. A failed write keeps the in-memory state; the next change
        // tries again.
        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
                File.WriteAllText(filePath, JsonConvert.SerializeObject(Data, Formatting.Indented));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
