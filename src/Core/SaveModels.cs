using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lorrato.RepoSaveOrganizer.Core
{
    // What one save folder shows in the list. Filled by Es3SaveHelper.ReadSummary.
    public class SaveSummary
    {
        public string FolderName { get; set; } = "";
        public string TeamName { get; set; } = "";
        public string DateText { get; set; } = "";
        public long CreationUtcTicks { get; set; }
        public long LastWriteUtcTicks { get; set; }
        public int BackupCount { get; set; }
        public bool IsValid { get; set; }
        public int Level { get; set; }
        public int Currency { get; set; }
        public int TotalHaul { get; set; }
        public float TimePlayed { get; set; }
    }

    public class SaveCategory
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        // Bare hex digits without '#', e.g. "4FC3F7": it is written straight into a
        // <color=#...> rich-text tag.
        public string ColorHex { get; set; } = "";
    }

    // The order is the cycle order of the sort button and the layout order of the sort picker.
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SaveSortMode
    {
        DateDesc,
        DateAsc,
        LevelDesc,
        LevelAsc,
        HaulDesc,
        CurrencyDesc,
        PlayTimeDesc,
        NameAsc,
        CustomOrder
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum CategoryFilterKind
    {
        All,
        Pinned,
        Uncategorized,
        Category
    }

    // Everything the catalog keeps in its JSON file. Folder-name keys ignore case once the
    // catalog has loaded (or created) the data.
    public class SaveManagerCatalogData
    {
        public CategoryFilterKind ActiveFilterKind { get; set; } = CategoryFilterKind.All;
        // Only meaningful when ActiveFilterKind is Category.
        public string ActiveCategoryId { get; set; }
        public SaveSortMode SortMode { get; set; } = SaveSortMode.DateDesc;
        // In creation order.
        public List<SaveCategory> Categories { get; set; } = new List<SaveCategory>();
        // Folder name -> category id. A missing entry means uncategorized.
        public Dictionary<string, string> SaveCategoryIds { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> PinnedSaves { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Folder names in the manual order used by SaveSortMode.CustomOrder.
        public List<string> CustomOrder { get; set; } = new List<string>();
    }
}
