/*
 * Picks English or Japanese UI text for the save organizer and returns ready-formatted labels,
 * hints and popup strings. IsJapanese decides the language on every call. An explicit Japanese or
 * English setting in Plugin.LanguageMode wins. Otherwise it asks the game's SemiFunc.LocaleGetCode
 * through reflection, resolving that method once and caching it in static fields. Every string
 * method calls IsJapanese itself, so a change of setting or locale shows up on the next call
 * without any reset. Methods taking a count embed the number, and some switch wording when the
 * count is zero or below.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Lorrato.RepoSaveOrganizer.Core;
using UnityEngine;

namespace Lorrato.RepoSaveOrganizer
{
    /// <summary>
    /// Central i18n: English default with Japanese when BepInEx LanguageMode is ja
    /// or when the game locale is Japanese (auto).
    /// </summary>
    internal static class SaveManagerLocalization
    {
        /// <summary>
        /// Set after the first reflection lookup whether or not it found anything, so a missing
        /// SemiFunc type or method is not searched for again on later calls.
        /// </summary>
        private static bool localeResolved;
        /// <summary>
        /// Cached LocaleGetCode method, or null when the lookup failed; it is only meaningful once
        /// localeResolved is true.
        /// </summary>
        private static MethodInfo localeGetCodeMethod;

        /// <summary>True when UI should use Japanese strings.</summary>
        public static bool IsJapanese()
        {
            // A null LanguageMode, and any option other than Japanese or English, both fall
            // through to the game-locale check below.
            if (Plugin.LanguageMode != null)
            {
                if (Plugin.LanguageMode.Value == LanguageOption.Japanese)
                    return true;
                if (Plugin.LanguageMode.Value == LanguageOption.English)
                    return false;
            }

            // Reflection or the invoked method can throw; any exception is swallowed and the
            // method answers false, which means English.
            try
            {
                if (!localeResolved)
                {
                    // The type is found by name at run time; if it is absent the cached method
                    // stays null and the locale check is skipped on every later call.
                    Type semiFunc = AccessTools.TypeByName("SemiFunc");
                    localeGetCodeMethod = semiFunc == null
                        ? null
                        : AccessTools.Method(semiFunc, "LocaleGetCode");
                    localeResolved = true;
                }

                // The result is used only when it is a string; a null or non-string return falls
                // through to English.
                if (localeGetCodeMethod != null && localeGetCodeMethod.Invoke(null, null) is string code)
                {
                    // Case-insensitive prefix match: "ja" and "JA-jp" both give Japanese, while
                    // "en" does not.
                    return code.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
            }

            // Reached when no explicit setting applies and the locale could not be read or is not
            // Japanese.
            return false;
        }

        /// <summary>
        /// Tab labels show the item count in parentheses; for example, TabAll(12) gives "ALL (12)"
        /// in English.
        /// </summary>
        public static string TabAll(int count) => IsJapanese() ? $"すべて ({count})" : $"ALL ({count})";
        /// <summary>
        /// The pinned tab uses only the star symbol, so it needs no language check.
        /// </summary>
        public static string TabPinned(int count) => $"★ ({count})";
        public static string TabUncategorized(int count) => IsJapanese() ? $"未分類 ({count})" : $"NONE ({count})";
        public static string TabNewCategory() => IsJapanese() ? "+カテゴリ" : "+CAT";

        public static string BtnRenameCategory() => IsJapanese() ? "名変更" : "RENAME";
        public static string BtnColorCategory() => IsJapanese() ? "色" : "COLOR";
        public static string BtnDeleteCategory() => IsJapanese() ? "枠削除" : "DEL CAT";

        public static string SortLabel(SaveSortMode mode)
        {
            // The language is read once so the whole switch uses the same answer. A mode with no
            // case gets the bare SORT label.
            bool jp = IsJapanese();
            switch (mode)
            {
                case SaveSortMode.DateDesc:
                    return jp ? "並替: 更新↓" : "SORT: NEWEST";
                case SaveSortMode.DateAsc:
                    return jp ? "並替: 更新↑" : "SORT: OLDEST";
                case SaveSortMode.LevelDesc:
                    return jp ? "並替: Lv↓" : "SORT: LV HIGH";
                case SaveSortMode.LevelAsc:
                    return jp ? "並替: Lv↑" : "SORT: LV LOW";
                case SaveSortMode.HaulDesc:
                    return jp ? "並替: 総額↓" : "SORT: HAUL";
                case SaveSortMode.CurrencyDesc:
                    return jp ? "並替: 所持金↓" : "SORT: MONEY";
                case SaveSortMode.PlayTimeDesc:
                    return jp ? "並替: 時間↓" : "SORT: TIME";
                case SaveSortMode.NameAsc:
                    return jp ? "並替: 名前A-Z" : "SORT: NAME";
                case SaveSortMode.CustomOrder:
                    return jp ? "並替: 手動▲▼" : "SORT: CUSTOM";
                default:
                    return jp ? "並替" : "SORT";
            }
        }

        /// <summary>
        /// The label names the action a click will perform: it offers unchecking when everything is
        /// already checked, and checking all otherwise.
        /// </summary>
        public static string BtnSelectAll(bool allChecked) =>
            allChecked ? (IsJapanese() ? "全解除" : "UNCHECK") : (IsJapanese() ? "全選択" : "ALL");

        /// <summary>
        /// With nothing checked the button shows its plain name. With a positive count the English
        /// caption shortens to DEL and appends the count; for example, 3 gives "DEL(3)".
        /// </summary>
        public static string BtnBulkDelete(int checkedCount) =>
            checkedCount <= 0 ? (IsJapanese() ? "一括削除" : "BULK DEL")
                : (IsJapanese() ? $"一括削除({checkedCount})" : $"DEL({checkedCount})");

        public static string BtnDuplicate(int checkedCount) =>
            checkedCount <= 0 ? (IsJapanese() ? "複製" : "COPY")
                : (IsJapanese() ? $"複製({checkedCount})" : $"COPY({checkedCount})");

        /// <summary>
        /// The English caption also changes wording, from CATEGORY to MOVE, once a positive count
        /// is present.
        /// </summary>
        public static string BtnMoveCategory(int checkedCount) =>
            checkedCount <= 0 ? (IsJapanese() ? "分類移動" : "CATEGORY")
                : (IsJapanese() ? $"分類移動({checkedCount})" : $"MOVE({checkedCount})");

        /// <summary>
        /// Gives longer names for the sort picker. Unlike SortLabel, an unlisted mode falls back to
        /// the English "Sort" in both languages.
        /// </summary>
        public static string SortModeShortName(SaveSortMode mode)
        {
            bool jp = IsJapanese();
            switch (mode)
            {
                case SaveSortMode.DateDesc:
                    return jp ? "更新日時 (新→古)" : "Newest First";
                case SaveSortMode.DateAsc:
                    return jp ? "更新日時 (古→新)" : "Oldest First";
                case SaveSortMode.LevelDesc:
                    return jp ? "レベル (高→低)" : "Level (High → Low)";
                case SaveSortMode.LevelAsc:
                    return jp ? "レベル (低→高)" : "Level (Low → High)";
                case SaveSortMode.HaulDesc:
                    return jp ? "総獲得額 (多→少)" : "Total Haul";
                case SaveSortMode.CurrencyDesc:
                    return jp ? "所持金 (多→少)" : "Current Money";
                case SaveSortMode.PlayTimeDesc:
                    return jp ? "プレイ時間 (長→短)" : "Play Time";
                case SaveSortMode.NameAsc:
                    return jp ? "チーム名 (A→Z)" : "Team Name (A → Z)";
                case SaveSortMode.CustomOrder:
                    return jp ? "手動並び替え (▲▼)" : "Custom Order (▲▼)";
                default:
                    return "Sort";
            }
        }

        public static string SortPickerTitle() => IsJapanese() ? "並び替え順を選択" : "Select Sort Order";

        public static string DefaultHint(int checkedCount)
        {
            // Zero or negative counts show general usage tips. A positive count switches to a
            // status line naming how many saves are checked.
            if (checkedCount <= 0)
            {
                return IsJapanese()
                    ? "左の[□]で複数選択(Shiftで範囲) • [★]で固定&削除保護 • 右クリックでカテゴリ移動"
                    : "Click [□] to multi-select (Shift for range) • [★] pins & protects • Right-click row to categorize";
            }

            return IsJapanese()
                ? $"✓ {checkedCount}件選択中 — 一括削除・複製・分類移動が可能 (右クリックで分類変更)"
                : $"✓ {checkedCount} selected — Bulk Delete, Copy, or Move ready (Right-click row to categorize)";
        }

        public static string HintCheck() => IsJapanese() ? "クリックで選択 / Shift+クリックで範囲まとめて選択"
            : "Click to check / Shift+Click to select a range";
        public static string HintPin() => IsJapanese() ? "★ピン留め: リスト最上部に固定し、一括削除からも保護します"
            : "★ Pin: Floats save to top & protects it from Bulk Delete";
        public static string HintMoveOrder() => IsJapanese() ? "セーブデータの表示順を上下に入れ替えます (手動順)"
            : "Move this save up/down in custom manual order";
        public static string HintAddCat() => IsJapanese() ? "新しいカテゴリ(フォルダ)を自由に作成します"
            : "Create a new custom category / folder";
        /// <summary>
        /// The text advertises nine sort modes, matching the nine named cases in SortLabel and
        /// SortModeShortName.
        /// </summary>
        public static string HintSort() => IsJapanese() ? "クリックで並び替えメニューを開く (9種類)"
            : "Open 1-click Sort Menu (9 sort modes)";
        public static string HintSearch() => IsJapanese() ? "チーム名やカテゴリ名で絞り込み検索 (Ctrl+F)"
            : "Filter saves by team or category name (Ctrl+F)";
        public static string HintSelectAll() => IsJapanese() ? "表示中のセーブをすべて選択 / 選択解除 (Ctrl+A)"
            : "Check or uncheck all visible saves (Ctrl+A)";
        public static string HintBulkDelete() => IsJapanese() ? "チェックしたセーブをまとめて削除 (★ピン留めは自動保護)"
            : "Delete all checked saves (★ Pinned saves stay safe)";
        public static string HintDuplicate() => IsJapanese() ? "MODデータごとセーブを丸ごとコピーして増やします (Ctrl+D)"
            : "Clone checked/selected save(s) including modded data (Ctrl+D)";
        public static string HintNewSlot() => IsJapanese() ? "ロビーに入らず新しい空セーブデータをその場で作成 (Ctrl+N)"
            : "Create a fresh named save slot right here (Ctrl+N)";
        public static string HintMoveCat() => IsJapanese() ? "チェック中(または選択中)のセーブを別カテゴリへ移動"
            : "Move checked/selected save(s) into a category";
        public static string HintRenameSave() => IsJapanese() ? "選択中セーブのチーム名を変更します (F2)"
            : "Rename the selected save's team name (F2)";

        public static string BtnCreateNewSave() => IsJapanese() ? "+新規データ" : "+NEW SLOT";

        public static string BtnSearch(string activeQuery)
        {
            // A non-blank query is shown cut to five characters plus "..". For example, "Skyline"
            // gives "FIND:Skyli..×". Null, empty or whitespace queries show just FIND.
            if (!string.IsNullOrWhiteSpace(activeQuery))
                return IsJapanese() ? "検索:" + Trunc(activeQuery, 5) + "×" : "FIND:" + Trunc(activeQuery, 5) + "×";
            return IsJapanese() ? "検索" : "FIND";
        }

        public static string BtnRenameSave() => IsJapanese() ? "名前変更" : "RENAME";

        public static string PopupSearchHeader() => IsJapanese() ? "セーブデータ検索" : "Search Saves";
        public static string PopupSearchBody() => IsJapanese() ? "チーム名・カテゴリ名で絞り込み (空欄で解除)"
            : "Filter by team or category name (empty to clear)";

        public static string PopupAllPinnedProtectedHeader() =>
            IsJapanese() ? "★保護中" : "Pinned Protected";

        public static string PopupAllPinnedProtectedBody() => IsJapanese()
            ? "チェックされたセーブはすべて ★ピン留め保護されています。\n削除する場合は先に ★ を外してください。"
            : "All checked saves are ★ Pinned (protected from bulk delete).\nUnpin them first if you really want to delete them.";

        public static string SkippedPinnedNote(int skippedCount)
        {
            // Returns an empty string for zero or negative counts, so callers can append the note
            // unconditionally. Otherwise the note starts with a newline so it sits on its own
            // line.
            if (skippedCount <= 0) return "";
            return IsJapanese()
                ? $"\n(※★ピン留め中の {skippedCount} 件は保護されスキップされます)"
                : $"\n(*{skippedCount} \u2605 Pinned save(s) will be kept safe)";
        }

        /// <summary>
        /// Strings no longer than max are returned unchanged, and longer ones keep the first max
        /// characters plus "..". It expects a non-null string; BtnSearch calls it only after a
        /// whitespace check.
        /// </summary>
        private static string Trunc(string s, int max) => s.Length > max ? s.Substring(0, max) + ".." : s;

        public static string SlotCountBadge(int totalSaves, int maxSaves)
        {
            // A maxSaves of zero or less is shown as ∞. For example, (4, 0) gives "SLOTS 4/∞" and
            // (4, 10) gives "SLOTS 4/10".
            string maxText = maxSaves <= 0 ? "∞" : maxSaves.ToString();
            return IsJapanese() ? $"枠 {totalSaves}/{maxText}" : $"SLOTS {totalSaves}/{maxText}";
        }

        /// <summary>
        /// The leading space is included so callers can append the suffix directly to a team name.
        /// </summary>
        public static string CopySuffix() => IsJapanese() ? " (コピー)" : " (Copy)";
        public static string PopupNewCategoryHeader() => IsJapanese() ? "新規カテゴリ作成" : "New Category";
        public static string PopupNewCategoryBody() => IsJapanese() ? "カテゴリ名を入力してください" : "Enter category name";
        public static string PopupRenameCategoryHeader() => IsJapanese() ? "カテゴリ名変更" : "Rename Category";
        public static string PopupConfirm() => IsJapanese() ? "決定" : "Confirm";

        public static string PopupNewSaveHeader() => IsJapanese() ? "新規セーブデータ作成" : "Create Save Slot";
        public static string PopupNewSaveBody() => IsJapanese() ? "新しいセーブデータのチーム名を入力" : "Enter team name for the new save";
        public static string PopupRenameSaveHeader() => IsJapanese() ? "チーム名の変更" : "Rename Save";
        public static string PopupRenameSaveBody() => IsJapanese() ? "新しいチーム名を入力してください" : "Enter a new team name for this save";

        public static string PopupDeleteCategoryHeader() => IsJapanese() ? "カテゴリ削除" : "Delete Category";
        /// <summary>
        /// The category name is inserted exactly as given, inside Japanese corner brackets or
        /// English double quotes.
        /// </summary>
        public static string PopupDeleteCategoryBody(string name) => IsJapanese()
            ? "カテゴリ「" + name + "」を削除しますか？\n(中のセーブデータは消えず「未分類」に戻ります)"
            : "Delete category \"" + name + "\"?\n(Save files will NOT be deleted; they move to Uncategorized.)";

        public static string PopupBulkDeleteHeader() => IsJapanese() ? "一括削除の確認" : "Delete Checked Saves";
        /// <summary>
        /// previewNames is placed on its own line after the count, exactly as the caller supplies
        /// it.
        /// </summary>
        public static string PopupBulkDeleteBody(int count, string previewNames) => IsJapanese()
            ? $"チェックした {count} 件のセーブデータを完全に削除しますか？\n{previewNames}"
            : $"Permanently delete {count} checked save file(s)?\n{previewNames}";
        public static string PopupYesDelete() => IsJapanese() ? "削除する" : "Delete";
        public static string PopupCancel() => IsJapanese() ? "キャンセル" : "Cancel";

        /// <summary>
        /// The title includes the number of saves being moved, so it changes with the selection
        /// size.
        /// </summary>
        public static string PickerTitle(int targetCount) => IsJapanese()
            ? $"移動先カテゴリを選択 ({targetCount}件)"
            : $"Move {targetCount} Save(s) To Category";
        public static string PickerUncategorized() => IsJapanese() ? "未分類にする" : "Uncategorized (None)";
        public static string PickerClose() => IsJapanese() ? "閉じる" : "Close";
        public static string EmptyCategoryHint() => IsJapanese() ? "このカテゴリにはセーブデータがありません"
            : "No saves in this category";
    }
}
