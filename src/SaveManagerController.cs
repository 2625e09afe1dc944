/*
 * Extends the saves page into a save organizer. It indexes the page's save rows by folder name,
 * reads a summary for each one and runs them through the shared catalog's filter and sort. It then
 * lays out only the visible rows and hides the rest. Toolbar chips, two modal pickers, text and
 * confirm popups, and keyboard shortcuts in Update all lead to actions such as pin, reorder,
 * assign category, duplicate, create, rename and bulk delete. Each action changes the catalog, the
 * selection model or the save folders, then calls the rebuild. Initialize must run first, so that
 * the page, the catalog and the one-time UI exist before any sync or rebuild.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Lorrato.RepoSaveOrganizer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Lorrato.RepoSaveOrganizer
{
    /// <summary>
    /// Adds a category filter bar, multi-selection checkboxes, sort modes, free search,
    /// and convenient batch actions (copy/delete/move/rename) to the SAVES page.
    /// </summary>
    internal sealed class SaveManagerController : MonoBehaviour
    {
        private static readonly MethodInfo RecalcScrollMethod = AccessTools.Method(typeof(MenuScrollBox), "RecalculateScrollHeight", new[] { typeof(bool) });
        /// <summary>
        /// Found by name through Harmony reflection. The rebuild calls it with a null-conditional
        /// Invoke, so if the lookup finds nothing, the rebuild skips the navigation refresh.
        /// </summary>
        private static readonly MethodInfo UpdateNewGameNavMethod = AccessTools.Method(typeof(MenuPageSaves), "UpdateNewGameNavigation");
        /// <summary>
        /// Read in Update to get the page's MenuPage component for the interactable check. If the
        /// field lookup failed, the null-conditional and the `as` cast pass null along.
        /// </summary>
        private static readonly FieldInfo MenuPageField = AccessTools.Field(typeof(MenuPageSaves), "menuPage");

        /// <summary>
        /// Taken from the page's header labels in Initialize. Every chip and label built by this
        /// class uses it.
        /// </summary>
        private TMP_FontAsset uiFont;
        /// <summary>
        /// Shared host for two-option confirm popups. OpenTwoOptionsConfirm replaces its option
        /// events on every use.
        /// </summary>
        private MenuButtonPopUp popupHelper;
        private RectTransform topBarRoot;
        private NativeMenuChip tabAllChip;
        private NativeMenuChip tabPinnedChip;
        private NativeMenuChip tabUncatChip;
        private NativeMenuChip catPrevChip;
        private NativeMenuChip catNextChip;
        private NativeMenuChip addCatChip;
        private NativeMenuChip renameCatChip;
        private NativeMenuChip colorCatChip;
        private NativeMenuChip deleteCatChip;
        private TextMeshProUGUI slotCounterLabel;
        private RectTransform bottomBarRoot;
        private NativeMenuChip sortChip;
        private NativeMenuChip searchChip;
        private NativeMenuChip selectAllChip;
        private NativeMenuChip bulkDeleteChip;
        private NativeMenuChip duplicateChip;
        private NativeMenuChip newSlotChip;
        private NativeMenuChip moveCatChip;
        private NativeMenuChip renameSaveChip;
        private TextMeshProUGUI emptyHintLabel;
        private TextMeshProUGUI guideHintLabel;
        private RectTransform sortModal;
        private TextMeshProUGUI sortTitleLabel;
        private NativeMenuChip sortCloseChip;
        private RectTransform pickerModal;
        private TextMeshProUGUI pickerTitleLabel;
        private NativeMenuChip pickerUncatChip;
        private NativeMenuChip pickerCreateNewChip;
        private NativeMenuChip pickerPrevChip;
        private NativeMenuChip pickerNextChip;
        private NativeMenuChip pickerCloseChip;
        /// <summary>
        /// Page index into the category list for the picker's six slots. The next/prev chips move
        /// it without bounds, and RefreshPickerVisuals clamps it back into range.
        /// </summary>
        private int pickerPage;
        /// <summary>
        /// Page index for the three user-category tabs. It is clamped in RefreshToolbarVisuals, so
        /// clicking next on the last page settles back on that page.
        /// </summary>
        private int categoryTabPage;
        /// <summary>
        /// Set before the build starts, so the bars and modals are created once per controller,
        /// even if EnsureUiBuilt is reached again during the build.
        /// </summary>
        private bool uiBuilt;
        /// <summary>
        /// Reentrancy guard. A rebuild requested while another is running is dropped, not queued.
        /// </summary>
        private bool isRebuilding;
        /// <summary>
        /// Becomes true on the first successful EnsureInitialSavesSynced and is exposed as IsReady.
        /// </summary>
        private bool initialSavesSynced;

        /// <summary>
        /// Every known row, visible or hidden, keyed by save folder name with case ignored. Values
        /// can become null once Unity destroys a row object, which is why each loop over this map
        /// checks for null.
        /// </summary>
        private readonly Dictionary<string, MenuElementSaveFile> allRowElements = new Dictionary<string, MenuElementSaveFile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One summary per indexed row, refilled from scratch on every rebuild. The tab counts are
        /// computed from it.
        /// </summary>
        private readonly List<SaveSummary> allSummaries = new List<SaveSummary>();
        /// <summary>
        /// The filtered and sorted subset of allSummaries. Its order is the on-screen order, and
        /// select-all, shift toggles and manual moves all work against it.
        /// </summary>
        private readonly List<SaveSummary> visibleSummaries = new List<SaveSummary>();
        /// <summary>
        /// The three user-category tabs on the second row of the top bar. They are reused as the
        /// category tab page changes.
        /// </summary>
        private readonly NativeMenuChip[] userCatChips = new NativeMenuChip[3];
        /// <summary>
        /// The category id behind each tab slot on the current page, or null when the slot is
        /// hidden. Tab clicks read it at click time.
        /// </summary>
        private readonly string[] userCatIdsOnPage = new string[3];
        /// <summary>
        /// One chip per sort mode. The build loop stops at nine, even if the enum has more values.
        /// </summary>
        private readonly NativeMenuChip[] sortModeChips = new NativeMenuChip[9];
        /// <summary>
        /// The six category buttons per page in the move picker. pickerCatIds holds the id for each
        /// button, or null for an unused one.
        /// </summary>
        private readonly NativeMenuChip[] pickerCatChips = new NativeMenuChip[6];
        private readonly string[] pickerCatIds = new string[6];
        /// <summary>
        /// The saves that the open category picker will assign. CloseCategoryPicker clears this
        /// list, so anything that still needs it after closing must copy it first.
        /// </summary>
        private List<string> pendingMoveTargets = new List<string>();
        /// <summary>
        /// Passed to Catalog.FilterAndSort on every rebuild. OnSearchClicked either empties it or
        /// stores the trimmed popup text.
        /// </summary>
        private string searchQuery = "";

        /// <summary>
        /// The most recently initialized controller. OnDestroy clears it only while it still points
        /// to this instance, so a newer controller is not unset by an older one being destroyed.
        /// </summary>
        public static SaveManagerController ActiveInstance { get; private set; }
        public MenuPageSaves PageSaves { get; private set; }
        public SaveManagerCatalog Catalog { get; private set; }
        public SaveSelectionModel Selection { get; } = new SaveSelectionModel();
        public bool IsReady => initialSavesSynced;

        /// <summary>
        /// Runs the first sync once. Before Initialize has bound a page, or while a rebuild is
        /// running, it does nothing and leaves the flag false, so a later call can still try.
        /// </summary>
        public void EnsureInitialSavesSynced()
        {
            if (initialSavesSynced || isRebuilding || PageSaves == null) return;
            // Set before the sync, so any call that arrives during OnSavesLoadedFromVanilla
            // returns at once.
            initialSavesSynced = true;
            OnSavesLoadedFromVanilla();
        }

        /// <summary>
        /// Binds this controller to one saves page. It publishes the active instance, takes the
        /// shared catalog, applies the slot limit, picks a font, makes sure a popup helper
        /// component exists, and builds the UI. The catalog has to be set before EnsureUiBuilt,
        /// because later toolbar refreshes read Catalog.Data.
        /// </summary>
        public void Initialize(MenuPageSaves pageSaves)
        {
            ActiveInstance = this;
            PageSaves = pageSaves;
            Catalog = Plugin.GetSharedCatalog();
            ApplySaveSlotLimit();

            // Uses the save file header's font, or the game mode header's font if the first header
            // is missing, or null when both are missing. The factory calls below then receive that
            // null.
            uiFont = pageSaves.saveFileHeader != null ? pageSaves.saveFileHeader.font
                   : pageSaves.gameModeHeader != null ? pageSaves.gameModeHeader.font
                   : null;

            NativeUiFactory.EnsureJapaneseFallback(uiFont);
            // Reuses a MenuButtonPopUp already on this object before adding one, so repeated
            // Initialize calls do not stack components.
            popupHelper = gameObject.GetComponent<MenuButtonPopUp>() ?? gameObject.AddComponent<MenuButtonPopUp>();
            EnsureUiBuilt();
        }

        private void OnDestroy()
        {
            if (ActiveInstance == this) ActiveInstance = null;
        }

        /// <summary>
        /// Copies the configured slot count into the page. A missing config entry counts as 0, and
        /// any value of 0 or less is written as 0. For example, -5 becomes 0 and 20 stays 20.
        /// </summary>
        public void ApplySaveSlotLimit()
        {
            if (PageSaves == null) return;
            int configured = Plugin.MaxSaveSlots?.Value ?? 0;
            PageSaves.maxSaveFiles = configured <= 0 ? 0 : configured;
        }

        /// <summary>
        /// Rebuilds the row index from the page's own row list. Rows with no object or a blank
        /// folder name are skipped. The selection is then pruned to the folders that remain, and
        /// the list is rebuilt with the scroll reset to the top.
        /// </summary>
        public void OnSavesLoadedFromVanilla()
        {
            ApplySaveSlotLimit();
            EnsureUiBuilt();
            // Cleared first, so folders that are gone from the row list drop out of the index and
            // out of every later rebuild.
            allRowElements.Clear();

            var vanillaList = NativeSavesAccess.PageSaveFiles(PageSaves);
            if (vanillaList != null)
            {
                foreach (var elem in vanillaList)
                {
                    if (elem == null) continue;
                    string fn = NativeSavesAccess.ElemSaveFileName(elem);
                    if (string.IsNullOrWhiteSpace(fn)) continue;
                    // The key ignores case, so two rows whose names differ only in case share one
                    // entry, and the later row wins.
                    allRowElements[fn] = elem;
                    AttachRowView(elem);
                }
            }

            // Drops checked entries whose folder no longer has a row, so selection counts and
            // batch actions match the new index.
            Selection.PruneMissing(new HashSet<string>(allRowElements.Keys, StringComparer.OrdinalIgnoreCase));
            RebuildFilterSortAndLayout(false);
        }

        /// <summary>
        /// Adds a SaveRowView only when the row has none, but calls Attach every time, so an
        /// existing view is bound again to this controller.
        /// </summary>
        private SaveRowView AttachRowView(MenuElementSaveFile elem)
        {
            var view = elem.GetComponent<SaveRowView>() ?? elem.gameObject.AddComponent<SaveRowView>();
            view.Attach(elem, this);
            return view;
        }

        /// <summary>
        /// Clones the save row prefab into the scroller and fills in the folder name and backup
        /// list. It also calls the page's detail update for that folder, then indexes the row. It
        /// returns null without creating anything when the prefab or scroller is missing. It does
        /// not rebuild; callers must rebuild so the row gets a position and joins the page's row
        /// list.
        /// </summary>
        private MenuElementSaveFile InstantiateSaveRowElement(string folderName, List<string> backups)
        {
            if (PageSaves.saveFilePrefab == null || PageSaves.Scroller == null) return null;
            var rowObject = UnityEngine.Object.Instantiate(PageSaves.saveFilePrefab, PageSaves.Scroller);
            rowObject.transform.localPosition = PageSaves.saveFilePosition.localPosition;
            rowObject.transform.SetSiblingIndex(3);

            var elem = rowObject.GetComponent<MenuElementSaveFile>();
            // These accessors return references, so the assignments write straight into the row's
            // fields. The name and backups are set before UpdateSaveDetails is called for the same
            // folder.
            NativeSavesAccess.ElemSaveFileName(elem) = folderName;
            NativeSavesAccess.ElemSaveFileBackups(elem) = backups;
            PageSaves.UpdateSaveDetails(elem, folderName);

            // Seeds the vanilla row offset only while it is still unset (1 or less): row height +
            // 2, or 44 + 2 = 46 when the new row has no RectTransform. The next rebuild replaces it
            // with the measured step.
            if (NativeSavesAccess.PageSaveFileYOffset(PageSaves) <= 1.0f)
            {
                var rect = rowObject.GetComponent<RectTransform>();
                NativeSavesAccess.PageSaveFileYOffset(PageSaves) = (rect != null ? rect.rect.height : 44f) + 2f;
            }

            // Indexing the row is what makes the next rebuild read its summary and lay it out. It
            // stays out of the page's own row list until that rebuild.
            allRowElements[folderName] = elem;
            AttachRowView(elem);
            return elem;
        }

        /// <summary>
        /// Public entry for a full refresh. The try/finally resets the guard even if the core
        /// throws, so one failure does not block every later rebuild. preserveScroll only matters
        /// when the list was already scrolled.
        /// </summary>
        public void RebuildFilterSortAndLayout(bool preserveScroll = true)
        {
            if (PageSaves == null || isRebuilding) return;
            isRebuilding = true;
            try
            {
                RebuildFilterSortAndLayoutCore(preserveScroll);
            }
            finally
            {
                isRebuilding = false;
            }
        }

        /// <summary>
        /// Steps run in order. Read a summary per indexed row, filter and sort them, switch each
        /// row's visibility, refill the page's row list in visible order while stacking positions
        /// downward, recalculate scroll, refresh navigation, clear a current selection that is now
        /// hidden, then update the empty hint and the toolbar.
        /// </summary>
        private void RebuildFilterSortAndLayoutCore(bool preserveScroll)
        {
            EnsureUiBuilt();
            allSummaries.Clear();
            foreach (var kv in allRowElements)
            {
                if (kv.Value == null) continue;
                // Reads the summary from the row's own backup list. Reads go through
                // Es3SaveHelper, which other methods clear per folder with Invalidate after a save
                // changes on disk.
                allSummaries.Add(Es3SaveHelper.ReadSummary(kv.Key, NativeSavesAccess.ElemSaveFileBackups(kv.Value)));
            }

            visibleSummaries.Clear();
            visibleSummaries.AddRange(Catalog.FilterAndSort(allSummaries, searchQuery));

            // Folder names of the visible rows, with case ignored, so show/hide and the
            // current-selection check below use the same matching as the row index.
            var visibleFolders = new HashSet<string>(visibleSummaries.Select(s => s.FolderName), StringComparer.OrdinalIgnoreCase);
            foreach (var kv in allRowElements)
            {
                if (kv.Value == null) continue;
                bool show = visibleFolders.Contains(kv.Key);
                // Calls SetActive only when the state really changes, so rows that stay visible or
                // hidden are left alone.
                if (kv.Value.gameObject.activeSelf != show) kv.Value.gameObject.SetActive(show);
            }

            var vanillaList = NativeSavesAccess.PageSaveFiles(PageSaves);
            // The page's row list is emptied and refilled with visible rows only, in display
            // order, so code that walks that list sees the filtered order.
            vanillaList.Clear();

            Vector3 origin = PageSaves.saveFilePosition != null ? PageSaves.saveFilePosition.localPosition : Vector3.zero;
            float yAccum = 0f;

            for (int i = 0; i < visibleSummaries.Count; i++)
            {
                string folder = visibleSummaries[i].FolderName;
                // Skips summaries whose row is missing or destroyed. Those folders take no
                // vertical space.
                if (!allRowElements.TryGetValue(folder, out var elem) || elem == null) continue;

                var rect = elem.GetComponent<RectTransform>();
                // A row that reports 4 units of height or less, or has no RectTransform, is
                // treated as 42 high. For example, with a 40-unit row the step is 42, and rows
                // land at origin.y, origin.y - 42, origin.y - 84.
                float actualElemH = (rect != null && rect.rect.height > 4f) ? rect.rect.height : 42f;
                float yStep = actualElemH + 2f;

                // Rewritten on every row, so after the loop it holds the step of the last visible
                // row. With no visible rows it keeps its previous value.
                NativeSavesAccess.PageSaveFileYOffset(PageSaves) = yStep;
                var targetPos = new Vector3(origin.x, origin.y + yAccum, origin.z);

                elem.transform.localPosition = targetPos;
                var anim = elem.GetComponent<MenuElementAnimations>();
                // Moves the animation component's starting position to the new slot as well, and
                // not just the transform.
                if (anim != null) anim.UIAniNewInitialPosition(new Vector2(targetPos.x, targetPos.y));

                yAccum -= yStep;
                vanillaList.Add(elem);

                var view = elem.GetComponent<SaveRowView>() ?? AttachRowView(elem);
                view.RefreshVisuals();
            }

            // The scroll amount is read before the height recalculation. It is put back only when
            // the caller asked to preserve it and the list was actually scrolled, so a rebuild
            // that starts at the top stays at the top.
            float previousScroll = PageSaves.menuScrollBox != null ? NativeSavesAccess.ScrollAmount(PageSaves.menuScrollBox) : 0f;
            if (PageSaves.menuScrollBox != null)
            {
                NativeSavesAccess.RecalculateScrollHeight(PageSaves.menuScrollBox, false);
                if (preserveScroll && previousScroll > 0f)
                    NativeSavesAccess.ScrollAmount(PageSaves.menuScrollBox) = previousScroll;
            }

            UpdateNewGameNavMethod?.Invoke(PageSaves, null);

            string current = NativeSavesAccess.PageCurrentSaveFileName(PageSaves);
            // If the save shown in the info panel was filtered out, the current name is cleared
            // and the panel goes back to its default content.
            if (!string.IsNullOrEmpty(current) && !visibleFolders.Contains(current))
            {
                NativeSavesAccess.PageCurrentSaveFileName(PageSaves) = "";
                PageSaves.GoBackToDefaultInfo();
            }

            if (emptyHintLabel != null)
            {
                // The hint shows only when no rows are visible. Its text is set again on each
                // rebuild, so it follows the current language.
                emptyHintLabel.gameObject.SetActive(visibleSummaries.Count == 0);
                emptyHintLabel.text = SaveManagerLocalization.EmptyCategoryHint();
            }
            RefreshToolbarVisuals();
        }

        /// <summary>
        /// Builds every added UI piece once per controller. It also shrinks and moves the page's
        /// save info panel to make room. The two modals are built last, and each calls
        /// SetAsLastSibling, so they come after the bars among the page's children.
        /// </summary>
        private void EnsureUiBuilt()
        {
            if (uiBuilt || PageSaves == null) return;
            uiBuilt = true;

            Transform parent = PageSaves.transform;

            if (PageSaves.saveFileInfo != null)
            {
                PageSaves.saveFileInfo.localScale = new Vector3(0.90f, 0.72f, 1f);
                PageSaves.saveFileInfo.localPosition = new Vector3(522f, 169f, 0f);
            }

            // 上部に横長のカテゴリバー、下部にアクションバーを配置．
            // 両方とも x=526 に置き（プレビュー x=522 との間隔を広げる），パネル幅は 300．
            BuildTopCategoryBar(parent, new Vector2(526f, 300f), 300f);
            BuildLiveGuideBar(parent, new Vector2(526f, 55f), 300f);
            BuildBottomActionBar(parent, new Vector2(526f, 24f), 300f);
            BuildEmptyListHint();
            BuildCategoryPickerModal(parent, new Vector2(526f, 168f));
            BuildSortPickerModal(parent, new Vector2(526f, 168f));
        }

        /// <summary>
        /// The panel is 38 units tall with two chip rows at y = +8.5 and -8.5. chipX0 is the left
        /// edge plus 4; for a width of 300 that gives -146. Fixed offsets from it place ALL, the
        /// pinned tab, NONE, +CAT, REN, COL and DEL on the upper row.
        /// </summary>
        private void BuildTopCategoryBar(Transform parent, Vector2 center, float width)
        {
            topBarRoot = NativeUiFactory.CreatePanel(parent, "SaveOrganizer_CategoryBar", center, new Vector2(width, 38f), new Color(0.03f, 0.05f, 0.08f, 0.94f), new Color(0.24f, 0.36f, 0.52f, 0.9f), false, true);

            float chipY = 8.5f;
            float chipX0 = -width * 0.5f + 4f;

            // 左ブロック
            tabAllChip = NativeUiFactory.CreateChip(topBarRoot, "TabAll", uiFont, "ALL", new Vector2(chipX0 + 27f, chipY), new Vector2(54f, 14.5f), 8.2f, delegate { SelectFilter(CategoryFilterKind.All, null); }, false);
            tabPinnedChip = NativeUiFactory.CreateChip(topBarRoot, "TabPinned", uiFont, "★", new Vector2(chipX0 + 73.5f, chipY), new Vector2(34f, 14.5f), 8.2f, delegate { SelectFilter(CategoryFilterKind.Pinned, null); }, false);
            tabUncatChip = NativeUiFactory.CreateChip(topBarRoot, "TabUncat", uiFont, "NONE", new Vector2(chipX0 + 118f, chipY), new Vector2(50f, 14.5f), 8.2f, delegate { SelectFilter(CategoryFilterKind.Uncategorized, null); }, false);
            addCatChip = NativeUiFactory.CreateChip(topBarRoot, "AddCat", uiFont, "+CAT", new Vector2(chipX0 + 169.5f, chipY), new Vector2(48f, 14.5f), 8.0f, delegate { PromptCreateCategory(); }, false);
            // Tooltips are lambdas, so the text is fetched when it is needed and follows the
            // current language.
            addCatChip.TooltipProvider = () => SaveManagerLocalization.HintAddCat();

            renameCatChip = NativeUiFactory.CreateChip(topBarRoot, "RenCat", uiFont, "REN", new Vector2(chipX0 + 214f, chipY), new Vector2(36f, 14.5f), 7.5f, delegate { PromptRenameActiveCategory(); }, false);
            colorCatChip = NativeUiFactory.CreateChip(topBarRoot, "ColCat", uiFont, "COL", new Vector2(chipX0 + 243.5f, chipY), new Vector2(18f, 14.5f), 7.5f, delegate { CycleActiveCategoryColor(); }, false);
            deleteCatChip = NativeUiFactory.CreateChip(topBarRoot, "DelCat", uiFont, "DEL", new Vector2(chipX0 + 273f, chipY), new Vector2(36f, 14.5f), 7.5f, delegate { PromptDeleteActiveCategory(); }, false);

            // A plain container on the top bar's layer, right-aligned on the upper row. For a
            // width of 300 its center x is 150 - 52 = 98. RefreshToolbarVisuals shows it only
            // outside category mode, where REN/COL/DEL are hidden.
            var slotBadge = new GameObject("SlotBadge", typeof(RectTransform)) { layer = topBarRoot.gameObject.layer };
            var slotRect = slotBadge.GetComponent<RectTransform>();
            slotRect.SetParent(topBarRoot, false);
            slotRect.anchorMin = new Vector2(0.5f, 0.5f);
            slotRect.anchorMax = new Vector2(0.5f, 0.5f);
            slotRect.anchoredPosition = new Vector2(width * 0.5f - 52f, chipY);
            slotRect.sizeDelta = new Vector2(92f, 15f);
            slotCounterLabel = NativeUiFactory.CreateLabel(slotRect, "Text", uiFont, "", 8.6f, new Color(0.75f, 0.92f, 1f, 1f), TextAlignmentOptions.MidlineRight);

            // 下段: ページ送り + ユーザーカテゴリタブ群
            catPrevChip = NativeUiFactory.CreateChip(topBarRoot, "CatPrev", uiFont, "◀", new Vector2(chipX0 + 9f, -chipY), new Vector2(16f, 14.5f), 7.5f, delegate { categoryTabPage = Mathf.Max(0, categoryTabPage - 1); NativeUiFactory.PlayTickSound(); RefreshToolbarVisuals(); }, false);
            // Three equal tabs fill the space between the arrows. For a width of 300, chipW = (300
            // - 46 - 6) / 3 ≈ 82.67, so centers sit at about -84.7, 1.0 and 86.7, each 3 units
            // apart.
            float chipW = (width - 46f - 6f) / 3f;
            for (int i = 0; i < 3; i++)
            {
                int slotIndex = i;
                float px = chipX0 + 20f + chipW * 0.5f + i * (chipW + 3f);
                // slotIndex is a per-iteration copy for the closure. The id is read at click time,
                // so after paging the same chip selects whichever category now fills that slot,
                // and an empty slot does nothing.
                userCatChips[i] = NativeUiFactory.CreateChip(topBarRoot, $"UserCat_{i}", uiFont, "", new Vector2(px, -chipY), new Vector2(chipW, 14.5f), 8f, delegate { string id = userCatIdsOnPage[slotIndex]; if (!string.IsNullOrEmpty(id)) SelectFilter(CategoryFilterKind.Category, id); }, false);
            }
            // Raises the page without an upper bound. RefreshToolbarVisuals clamps it to the last
            // page.
            catNextChip = NativeUiFactory.CreateChip(topBarRoot, "CatNext", uiFont, "▶", new Vector2(width * 0.5f - 12f, -chipY), new Vector2(16f, 14.5f), 7.5f, delegate { categoryTabPage += 1; NativeUiFactory.PlayTickSound(); RefreshToolbarVisuals(); }, false);
        }

        /// <summary>
        /// Same panel size and style as the top bar. The chips are laid out left to right by adding
        /// each chip's half-width plus a 3-unit gap to a running center x, and the last chip on
        /// each row takes whatever width is left.
        /// </summary>
        private void BuildBottomActionBar(Transform parent, Vector2 center, float width)
        {
            bottomBarRoot = NativeUiFactory.CreatePanel(parent, "SaveOrganizer_ActionBar", center, new Vector2(width, 38f), new Color(0.03f, 0.05f, 0.08f, 0.94f), new Color(0.24f, 0.36f, 0.52f, 0.9f), false, true);

            float chipY = 8.5f;

            // 上段: SORT / FIND / ALL / BULK DEL
            const float sortW = 90f, findW = 58f, allW = 52f, gap = 3f;
            // With a width of 300: 300 - 8 - 90 - 58 - 52 - 9 = 83, so BULK DEL is 83 wide. The 66
            // floor only applies when the bar is narrower.
            float bulkW = Mathf.Max(66f, width - 8f - sortW - findW - allW - gap * 3f);
            // Starts at the left edge plus 4 plus half the first chip. For a width of 300 that is
            // -150 + 4 + 45 = -101, and the next center is -101 + 45 + 3 + 29 = -24.
            float cx = -width * 0.5f + 4f + sortW * 0.5f;
            sortChip = NativeUiFactory.CreateChip(bottomBarRoot, "BtnSort", uiFont, "SORT", new Vector2(cx, chipY), new Vector2(sortW, 15f), 8.5f, delegate { OnOpenSortPickerClicked(); }, false);
            // Left click opens the sort picker, and right click steps to the next sort mode
            // without opening it.
            sortChip.RightClickHandler = delegate { OnCycleSortClicked(); };
            sortChip.TooltipProvider = () => SaveManagerLocalization.HintSort();
            cx += sortW * 0.5f + gap + findW * 0.5f;
            searchChip = NativeUiFactory.CreateChip(bottomBarRoot, "BtnSearch", uiFont, "FIND", new Vector2(cx, chipY), new Vector2(findW, 15f), 8.5f, delegate { OnSearchClicked(); }, false);
            searchChip.TooltipProvider = () => SaveManagerLocalization.HintSearch();
            cx += findW * 0.5f + gap + allW * 0.5f;
            selectAllChip = NativeUiFactory.CreateChip(bottomBarRoot, "BtnSelAll", uiFont, "ALL", new Vector2(cx, chipY), new Vector2(allW, 15f), 8.5f, delegate { OnSelectAllClicked(); }, false);
            selectAllChip.TooltipProvider = () => SaveManagerLocalization.HintSelectAll();
            cx += allW * 0.5f + gap + bulkW * 0.5f;
            bulkDeleteChip = NativeUiFactory.CreateChip(bottomBarRoot, "BtnBulkDel", uiFont, "BULK DEL", new Vector2(cx, chipY), new Vector2(bulkW, 15f), 8.5f, delegate { OnBulkDeleteClicked(); }, false);
            bulkDeleteChip.TooltipProvider = () => SaveManagerLocalization.HintBulkDelete();

            // 下段: COPY / +NEW / MOVE / RENAME が並ぶ．
            const float copyW = 66f, newSlotW = 74f, moveW = 80f;
            // With a width of 300: 300 - 8 - 66 - 74 - 80 - 9 = 63, so RENAME is 63 wide, above
            // its 56 floor.
            float renameW = Mathf.Max(56f, width - 8f - copyW - newSlotW - moveW - gap * 3f);
            cx = -width * 0.5f + 4f + copyW * 0.5f;
            duplicateChip = NativeUiFactory.CreateChip(bottomBarRoot, "BtnDuplicate", uiFont, "COPY", new Vector2(cx, -chipY), new Vector2(copyW, 15f), 8.5f, delegate { OnDuplicateClicked(); }, false);
            duplicateChip.TooltipProvider = () => SaveManagerLocalization.HintDuplicate();
            cx += copyW * 0.5f + gap + newSlotW * 0.5f;
            newSlotChip = NativeUiFactory.CreateChip(bottomBarRoot, "BtnNewSlot", uiFont, "+NEW", new Vector2(cx, -chipY), new Vector2(newSlotW, 15f), 8.5f, delegate { PromptCreateBlankSave(); }, false);
            newSlotChip.TooltipProvider = () => SaveManagerLocalization.HintNewSlot();
            cx += newSlotW * 0.5f + gap + moveW * 0.5f;
            moveCatChip = NativeUiFactory.CreateChip(bottomBarRoot, "BtnMoveCat", uiFont, "MOVE", new Vector2(cx, -chipY), new Vector2(moveW, 15f), 8.5f, delegate { OnOpenCategoryPickerClicked(); }, false);
            moveCatChip.TooltipProvider = () => SaveManagerLocalization.HintMoveCat();
            cx += moveW * 0.5f + gap + renameW * 0.5f;
            renameSaveChip = NativeUiFactory.CreateChip(bottomBarRoot, "BtnRenameSave", uiFont, "RENAME", new Vector2(cx, -chipY), new Vector2(renameW, 15f), 8.2f, delegate { OnRenameSaveClicked(); }, false);
            renameSaveChip.TooltipProvider = () => SaveManagerLocalization.HintRenameSave();
        }

        /// <summary>
        /// A thin strip between the category bar and the action bar. Its label starts empty, and
        /// Update fills it every frame while the page is usable.
        /// </summary>
        private void BuildLiveGuideBar(Transform parent, Vector2 center, float width)
        {
            var panel = NativeUiFactory.CreatePanel(parent, "SaveOrganizer_GuideBar", center, new Vector2(width, 14f), new Color(0.02f, 0.04f, 0.07f, 0.85f), new Color(0.18f, 0.28f, 0.40f, 0.65f), false, true);
            guideHintLabel = NativeUiFactory.CreateLabel(panel, "GuideText", uiFont, "", 7.6f, new Color(0.76f, 0.90f, 1f, 0.96f), TextAlignmentOptions.Center);
        }

        /// <summary>
        /// Puts the empty-list message inside the scroller, 16 units below where the first row
        /// would sit, and keeps it hidden until a rebuild finds no visible rows. It is skipped when
        /// the page has no scroller, and every later use checks for null.
        /// </summary>
        private void BuildEmptyListHint()
        {
            if (PageSaves.Scroller == null) return;
            var go = new GameObject("EmptyCategoryHint" + NativeUiFactory.ScrollSkipSuffix, typeof(RectTransform)) { layer = PageSaves.Scroller.gameObject.layer };
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(PageSaves.Scroller, false);
            Vector3 origin = PageSaves.saveFilePosition != null ? PageSaves.saveFilePosition.localPosition : Vector3.zero;
            rect.localPosition = new Vector3(origin.x, origin.y - 16f, origin.z);
            rect.sizeDelta = new Vector2(280f, 32f);
            emptyHintLabel = NativeUiFactory.CreateLabel(rect, "HintText", uiFont, "", 10.5f, new Color(0.65f, 0.72f, 0.82f, 0.85f), TextAlignmentOptions.Center, true);
            emptyHintLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Works only while the saves page is the current menu page and its MenuPage reports it can
        /// be interacted with. Back closes the category picker first, or else the sort picker, and
        /// consumes the frame. Otherwise Ctrl+A/D/F/N, F2 and Delete start the matching toolbar
        /// actions, one per frame.
        /// </summary>
        private void Update()
        {
            if (PageSaves == null || MenuManager.instance == null) return;
            var curPage = NativeSavesAccess.CurrentMenuPageIndex(MenuManager.instance);
            if (curPage != MenuPageIndex.Saves) return;

            var menuPageComp = MenuPageField?.GetValue(PageSaves) as MenuPage;
            if (!NativeSavesAccess.IsPageInteractable(menuPageComp)) return;

            if (guideHintLabel != null)
            {
                // The click guard's active hint wins, with the default hint for the current
                // selection count as the fallback. The label is written only when the text
                // differs, so it is not reset every frame.
                string activeHint = SaveManagerClickGuard.GetActiveHintOrDefault(SaveManagerLocalization.DefaultHint(Selection.Count));
                if (guideHintLabel.text != activeHint) guideHintLabel.text = activeHint;
            }

            if (pickerModal != null && pickerModal.gameObject.activeSelf && SemiFunc.InputDown(InputKey.Back))
            {
                CloseCategoryPicker();
                return;
            }

            if (sortModal != null && sortModal.gameObject.activeSelf && SemiFunc.InputDown(InputKey.Back))
            {
                sortModal.gameObject.SetActive(false);
                return;
            }

            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Each shortcut returns right away, so at most one action fires per frame, even if
            // several keys are pressed together.
            if (ctrl && Input.GetKeyDown(KeyCode.A)) { OnSelectAllClicked(); return; }
            if (ctrl && Input.GetKeyDown(KeyCode.D)) { OnDuplicateClicked(); return; }
            if (ctrl && Input.GetKeyDown(KeyCode.F)) { OnSearchClicked(); return; }
            if (ctrl && Input.GetKeyDown(KeyCode.N)) { PromptCreateBlankSave(); return; }
            if (Input.GetKeyDown(KeyCode.F2)) { OnRenameSaveClicked(); return; }
            // Delete is ignored with an empty selection, while the bulk-delete chip would play a
            // deny sound.
            if (Input.GetKeyDown(KeyCode.Delete) && Selection.Count > 0) { OnBulkDeleteClicked(); return; }
        }

        /// <summary>
        /// Refreshes labels, counts, themes and enabled states on both bars, and on the category
        /// picker when it is open. It does nothing before the UI is built. Counts come from
        /// allSummaries, so a tab shows its full count even while a search narrows the list.
        /// </summary>
        public void RefreshToolbarVisuals()
        {
            if (!uiBuilt) return;
            int total = allSummaries.Count;
            int pinnedCount = Catalog.CountForFilter(allSummaries, CategoryFilterKind.Pinned);
            int uncatCount = Catalog.CountForFilter(allSummaries, CategoryFilterKind.Uncategorized);
            var kind = Catalog.Data.ActiveFilterKind;
            string activeCatId = Catalog.Data.ActiveCategoryId;

            if (tabAllChip != null) { tabAllChip.SetText(SaveManagerLocalization.TabAll(total)); tabAllChip.IsActiveState = kind == CategoryFilterKind.All; }
            if (tabPinnedChip != null) { tabPinnedChip.SetText(SaveManagerLocalization.TabPinned(pinnedCount)); tabPinnedChip.IsActiveState = kind == CategoryFilterKind.Pinned; tabPinnedChip.ActiveBg = new Color(0.78f, 0.54f, 0.06f, 0.96f); }
            if (tabUncatChip != null) { tabUncatChip.SetText(SaveManagerLocalization.TabUncategorized(uncatCount)); tabUncatChip.IsActiveState = kind == CategoryFilterKind.Uncategorized; }
            if (addCatChip != null) { addCatChip.SetText(SaveManagerLocalization.TabNewCategory()); addCatChip.SetTheme(new Color(0.06f, 0.22f, 0.18f, 0.94f), new Color(0.10f, 0.55f, 0.42f, 0.96f), new Color(0.22f, 0.72f, 0.56f, 0.9f), new Color(0.68f, 1f, 0.88f, 1f)); }

            // Category mode requires the active id to still resolve to a category. After a
            // category is deleted, the management chips hide even if the filter kind still reads
            // Category.
            bool catMode = kind == CategoryFilterKind.Category && Catalog.FindCategory(activeCatId) != null;
            if (renameCatChip != null) { renameCatChip.gameObject.SetActive(catMode); renameCatChip.SetText(SaveManagerLocalization.BtnRenameCategory()); }
            if (colorCatChip != null)
            {
                colorCatChip.gameObject.SetActive(catMode);
                colorCatChip.SetText(SaveManagerLocalization.BtnColorCategory());
                var cat = Catalog.FindCategory(activeCatId);
                // Unity's Color multiplication also scales alpha, so the darker variant is about
                // 0.52 opaque (0.95 × 0.55) as well as darker.
                if (cat != null) { var bg = NativeUiFactory.HexColor(cat.ColorHex, 0.95f); colorCatChip.SetTheme(bg * 0.55f, bg, bg, Color.white); }
            }
            if (deleteCatChip != null) { deleteCatChip.gameObject.SetActive(catMode); deleteCatChip.SetText(SaveManagerLocalization.BtnDeleteCategory()); deleteCatChip.SetTheme(new Color(0.32f, 0.08f, 0.10f, 0.94f), new Color(0.75f, 0.15f, 0.18f, 0.96f), new Color(0.85f, 0.30f, 0.32f, 0.9f), new Color(1f, 0.75f, 0.75f, 1f)); }
            if (slotCounterLabel != null)
            {
                // The slot counter and the REN/COL/DEL chips share the right side of the upper
                // row, so exactly one of the two is shown.
                slotCounterLabel.gameObject.SetActive(!catMode);
                int limit = Plugin.MaxSaveSlots?.Value ?? 0;
                slotCounterLabel.text = SaveManagerLocalization.SlotCountBadge(total, limit);
            }

            var cats = Catalog.GetCategories();
            // Three tabs per page with at least one page. For example, 7 categories give ceil(7 /
            // 3) = 3 pages, and 0 categories give 1. The page index is then clamped into
            // 0..pages-1.
            int catPages = Mathf.Max(1, Mathf.CeilToInt(cats.Count / 3f));
            categoryTabPage = Mathf.Clamp(categoryTabPage, 0, catPages - 1);
            // The arrows appear only when there are more than three categories. At either end they
            // stay visible but disabled.
            if (catPrevChip != null) { catPrevChip.IsDisabled = categoryTabPage <= 0; catPrevChip.gameObject.SetActive(cats.Count > 3); }
            if (catNextChip != null) { catNextChip.IsDisabled = categoryTabPage >= catPages - 1; catNextChip.gameObject.SetActive(cats.Count > 3); }

            for (int i = 0; i < 3; i++)
            {
                // Category index for this slot. On page 2 with 7 categories, slot 0 shows category
                // 6, and slots 1 and 2 are hidden with their ids set to null.
                int catIdx = categoryTabPage * 3 + i;
                var chip = userCatChips[i];
                if (chip == null) continue;
                if (catIdx < cats.Count)
                {
                    var cat = cats[catIdx];
                    // Counts every summary in this category, not just the visible ones, so the
                    // number in brackets does not change with the search.
                    int c = Catalog.CountForFilter(allSummaries, CategoryFilterKind.Category, cat.Id);
                    userCatIdsOnPage[i] = cat.Id;
                    chip.gameObject.SetActive(true);
                    chip.SetText($"{cat.Name} ({c})");
                    bool active = kind == CategoryFilterKind.Category && string.Equals(activeCatId, cat.Id, StringComparison.OrdinalIgnoreCase);
                    chip.IsActiveState = active;
                    var col = NativeUiFactory.HexColor(cat.ColorHex, 1f);
                    // Four colors derived from the category color: an 18% dark fill, a 72% mid
                    // tone, the full color (0.7 alpha when inactive), and text that is white when
                    // active or 55% of the way toward white otherwise.
                    chip.SetTheme(new Color(col.r * 0.18f, col.g * 0.18f, col.b * 0.18f, 0.92f), new Color(col.r * 0.72f, col.g * 0.72f, col.b * 0.72f, 0.98f), new Color(col.r, col.g, col.b, active ? 1f : 0.7f), active ? Color.white : Color.Lerp(col, Color.white, 0.55f));
                }
                else { userCatIdsOnPage[i] = null; chip.gameObject.SetActive(false); }
            }

            int checkedCount = Selection.Count;
            var visibleList = visibleSummaries.Select(s => s.FolderName).ToList();
            // Compared against the visible folder list, so ALL switches between select and
            // deselect based on the rows on screen.
            bool allVisChecked = Selection.AreAllVisibleChecked(visibleList);

            if (sortChip != null) sortChip.SetText(SaveManagerLocalization.SortLabel(Catalog.Data.SortMode));
            if (searchChip != null) { bool hasQ = !string.IsNullOrWhiteSpace(searchQuery); searchChip.SetText(SaveManagerLocalization.BtnSearch(searchQuery)); searchChip.IsActiveState = hasQ; searchChip.ActiveBg = new Color(0.16f, 0.52f, 0.78f, 0.96f); }
            if (selectAllChip != null) { selectAllChip.SetText(SaveManagerLocalization.BtnSelectAll(allVisChecked)); selectAllChip.IsDisabled = visibleList.Count == 0; }
            if (bulkDeleteChip != null) { bulkDeleteChip.SetText(SaveManagerLocalization.BtnBulkDelete(checkedCount)); bulkDeleteChip.IsDisabled = checkedCount == 0; bulkDeleteChip.SetTheme(checkedCount > 0 ? new Color(0.45f, 0.08f, 0.10f, 0.96f) : new Color(0.12f, 0.08f, 0.09f, 0.75f), new Color(0.82f, 0.14f, 0.16f, 0.98f), checkedCount > 0 ? new Color(1f, 0.36f, 0.36f, 0.95f) : new Color(0.35f, 0.22f, 0.24f, 0.6f), checkedCount > 0 ? new Color(1f, 0.86f, 0.86f, 1f) : new Color(0.5f, 0.45f, 0.45f, 0.7f)); }

            // Copy and Move work on the checked saves, or else on the save currently open in the
            // info panel. That is the same rule GetTargetSavesForAction applies.
            bool hasTarget = checkedCount > 0 || !string.IsNullOrWhiteSpace(NativeSavesAccess.PageCurrentSaveFileName(PageSaves));
            if (duplicateChip != null) { duplicateChip.SetText(SaveManagerLocalization.BtnDuplicate(checkedCount)); duplicateChip.IsDisabled = !hasTarget; duplicateChip.SetTheme(new Color(0.08f, 0.22f, 0.34f, 0.94f), new Color(0.14f, 0.48f, 0.74f, 0.98f), new Color(0.30f, 0.66f, 0.92f, 0.88f), new Color(0.82f, 0.94f, 1f, 1f)); }
            if (newSlotChip != null) { newSlotChip.SetText(SaveManagerLocalization.BtnCreateNewSave()); newSlotChip.SetTheme(new Color(0.08f, 0.24f, 0.16f, 0.94f), new Color(0.15f, 0.56f, 0.36f, 0.98f), new Color(0.28f, 0.78f, 0.52f, 0.88f), new Color(0.82f, 1f, 0.9f, 1f)); }
            if (moveCatChip != null) { moveCatChip.SetText(SaveManagerLocalization.BtnMoveCategory(checkedCount)); moveCatChip.IsDisabled = !hasTarget; }
            // Rename is enabled only when GetSingleTargetSaveForRename resolves exactly one save.
            if (renameSaveChip != null) { renameSaveChip.SetText(SaveManagerLocalization.BtnRenameSave()); renameSaveChip.IsDisabled = GetSingleTargetSaveForRename() == null; }
            if (pickerModal != null && pickerModal.gameObject.activeSelf) RefreshPickerVisuals();
        }

        /// <summary>
        /// Passes the visible order along with the shift state, so the selection model can work
        /// with on-screen order. Only the row visuals and the toolbar refresh; there is no re-sort.
        /// </summary>
        public void ToggleRowChecked(string saveFolderName, bool shiftHeld)
        {
            var visibleList = visibleSummaries.Select(s => s.FolderName).ToList();
            Selection.Toggle(saveFolderName, shiftHeld, visibleList);
            RefreshAllRowVisuals();
            RefreshToolbarVisuals();
        }

        /// <summary>
        /// Pinning can change both membership and order, so a full rebuild follows, and it keeps
        /// the scroll position.
        /// </summary>
        public void ToggleRowPinned(string saveFolderName)
        {
            Catalog.TogglePin(saveFolderName);
            RebuildFilterSortAndLayout(true);
        }

        /// <summary>
        /// Returns false, and skips the rebuild, when the catalog does not apply the move. Both
        /// lists are passed so the catalog sees the visible order and the full set.
        /// </summary>
        public bool MoveRowManual(string saveFolderName, int delta)
        {
            if (!Catalog.MoveSaveInVisibleOrder(visibleSummaries, allSummaries, saveFolderName, delta)) return false;
            RebuildFilterSortAndLayout(true);
            return true;
        }

        /// <summary>
        /// Clears the cached summary first, so the row view and the rebuild that follow read the
        /// save again from disk.
        /// </summary>
        public void RefreshSingleRow(string saveFolderName)
        {
            Es3SaveHelper.Invalidate(saveFolderName);
            if (allRowElements.TryGetValue(saveFolderName, out var elem) && elem != null)
            {
                var view = elem.GetComponent<SaveRowView>() ?? AttachRowView(elem);
                view.RefreshVisuals();
            }
            RebuildFilterSortAndLayout(true);
        }

        /// <summary>
        /// Updates every indexed row's view, hidden ones included, so rows that come back into view
        /// already match the selection or colors.
        /// </summary>
        private void RefreshAllRowVisuals()
        {
            foreach (var kv in allRowElements)
                if (kv.Value != null) kv.Value.GetComponent<SaveRowView>()?.RefreshVisuals();
        }

        /// <summary>
        /// Closes the move picker and drops its pending targets before switching the catalog
        /// filter. The rebuild resets the scroll, because the list contents change.
        /// </summary>
        private void SelectFilter(CategoryFilterKind kind, string categoryId)
        {
            CloseCategoryPicker();
            Catalog.SetFilter(kind, categoryId);
            NativeUiFactory.PlayConfirmSound();
            RebuildFilterSortAndLayout(false);
        }

        /// <summary>
        /// Blank names are ignored. A new category becomes the active filter, and the tab page
        /// jumps to it so its tab is on screen after the rebuild.
        /// </summary>
        private void PromptCreateCategory()
        {
            CloseCategoryPicker();
            NativeUiFactory.PlayConfirmSound();
            OpenTextInputPopup(SaveManagerLocalization.PopupNewCategoryHeader(), SaveManagerLocalization.PopupNewCategoryBody(), "", 28, false, delegate (string text)
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                var created = Catalog.CreateCategory(text);
                Catalog.SetFilter(CategoryFilterKind.Category, created.Id);
                JumpToCategoryPage(created.Id);
                RebuildFilterSortAndLayout(false);
            });
        }

        /// <summary>
        /// Does nothing without a resolvable active category. The closure keeps that category's id,
        /// and the list is rebuilt only when the catalog reports that the rename took effect.
        /// </summary>
        private void PromptRenameActiveCategory()
        {
            if (Catalog.FindCategory(Catalog.Data.ActiveCategoryId) is not { } cat) return;
            NativeUiFactory.PlayConfirmSound();
            OpenTextInputPopup(SaveManagerLocalization.PopupRenameCategoryHeader(), SaveManagerLocalization.PopupNewCategoryBody(), cat.Name, 28, false, delegate (string text)
            {
                if (Catalog.RenameCategory(cat.Id, text)) RebuildFilterSortAndLayout(true);
            });
        }

        /// <summary>
        /// A new color does not change which saves are shown or their order, so only row visuals
        /// and the toolbar are refreshed and there is no rebuild.
        /// </summary>
        private void CycleActiveCategoryColor()
        {
            if (Catalog.FindCategory(Catalog.Data.ActiveCategoryId) is not { } cat) return;
            Catalog.CycleCategoryColor(cat.Id);
            NativeUiFactory.PlayTickSound();
            RefreshAllRowVisuals();
            RefreshToolbarVisuals();
        }

        /// <summary>
        /// Asks for confirmation first, and the delete runs only from the confirm option. The
        /// rebuild then resets the scroll, since the active filter may now point at a removed
        /// category.
        /// </summary>
        private void PromptDeleteActiveCategory()
        {
            if (Catalog.FindCategory(Catalog.Data.ActiveCategoryId) is not { } cat) return;
            NativeUiFactory.PlayConfirmSound();
            OpenTwoOptionsConfirm(SaveManagerLocalization.PopupDeleteCategoryHeader(), new Color(1f, 0.4f, 0.35f), SaveManagerLocalization.PopupDeleteCategoryBody(cat.Name), SaveManagerLocalization.PopupYesDelete(), SaveManagerLocalization.PopupCancel(), delegate
            {
                Catalog.DeleteCategory(cat.Id);
                NativeUiFactory.PlayConfirmSound();
                RebuildFilterSortAndLayout(false);
            });
        }

        /// <summary>
        /// Sets the tab page so the category is on screen: index 4 gives page 1, with three tabs
        /// per page. If the id is not found, the page is left as it was.
        /// </summary>
        private void JumpToCategoryPage(string categoryId)
        {
            var list = Catalog.GetCategories();
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i].Id, categoryId, StringComparison.OrdinalIgnoreCase)) { categoryTabPage = i / 3; return; }
            }
        }

        /// <summary>
        /// Passes the visible rows, or all rows when the filter shows nothing, to the catalog when
        /// it steps to the next sort mode.
        /// </summary>
        private void OnCycleSortClicked()
        {
            Catalog.CycleSortMode(visibleSummaries.Count > 0 ? visibleSummaries : allSummaries);
            NativeUiFactory.PlayConfirmSound();
            RebuildFilterSortAndLayout(false);
        }

        /// <summary>
        /// Works as a toggle. With an active query, a click clears it right away without a popup.
        /// Otherwise a popup that accepts empty input asks for a query; null becomes empty, and the
        /// result is trimmed.
        /// </summary>
        private void OnSearchClicked()
        {
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                searchQuery = "";
                NativeUiFactory.PlayTickSound();
                RebuildFilterSortAndLayout(false);
                return;
            }
            NativeUiFactory.PlayConfirmSound();
            OpenTextInputPopup(SaveManagerLocalization.PopupSearchHeader(), SaveManagerLocalization.PopupSearchBody(), searchQuery, 36, true, delegate (string text) { searchQuery = (text ?? "").Trim(); RebuildFilterSortAndLayout(false); });
        }

        /// <summary>
        /// If every visible row is already checked, the visible rows are unchecked; otherwise they
        /// are all checked. Hidden rows keep their state either way.
        /// </summary>
        private void OnSelectAllClicked()
        {
            var visibleList = visibleSummaries.Select(s => s.FolderName).ToList();
            if (visibleList.Count == 0) return;
            if (Selection.AreAllVisibleChecked(visibleList)) Selection.UncheckVisible(visibleList);
            else Selection.SelectAllVisible(visibleList);
            NativeUiFactory.PlayTickSound();
            RefreshAllRowVisuals();
            RefreshToolbarVisuals();
        }

        /// <summary>
        /// Filters the checked saves down to indexed rows. When pinned saves are protected, they
        /// are left out and counted for a note. If nothing is left, an info popup replaces the
        /// confirm step. Otherwise a confirm popup lists the names, and ExecuteBulkDelete runs only
        /// from its confirm option.
        /// </summary>
        private void OnBulkDeleteClicked()
        {
            if (Selection.Count == 0) { NativeUiFactory.PlayDenySound(); return; }

            // A missing config entry counts as protection on, so pinned saves are kept unless the
            // setting is explicitly false.
            bool protectPinned = Plugin.ProtectPinnedFromBulkDelete == null || Plugin.ProtectPinnedFromBulkDelete.Value;
            var allTargets = Selection.CheckedSaves.Where(s => allRowElements.ContainsKey(s)).ToList();

            int pinnedSkipped = protectPinned ? allTargets.Count(s => Catalog.IsPinned(s)) : 0;
            var toDelete = protectPinned ? allTargets.Where(s => !Catalog.IsPinned(s)).ToList() : allTargets;
            if (toDelete.Count == 0)
            {
                NativeUiFactory.PlayDenySound();
                MenuManager.instance?.PageCloseAllAddedOnTop();
                MenuManager.instance?.PagePopUp(SaveManagerLocalization.PopupAllPinnedProtectedHeader(), new Color(1f, 0.8f, 0.2f), SaveManagerLocalization.PopupAllPinnedProtectedBody(), "OK", true);
                return;
            }

            // Shows at most four names, each the team name or else the folder name. With 6 targets
            // the list has 4 bullet lines and then "... (+2)".
            var nameList = toDelete.Take(4).Select(f => "• " + (Es3SaveHelper.ReadSummary(f).TeamName ?? f)).ToList();
            if (toDelete.Count > 4) nameList.Add($"... (+{toDelete.Count - 4})");
            string joinedNames = string.Join("\n", nameList) + SaveManagerLocalization.SkippedPinnedNote(pinnedSkipped);
            NativeUiFactory.PlayConfirmSound();
            // The closure captures the toDelete list built here, so rows checked or unchecked
            // while the popup is open do not change what gets deleted.
            OpenTwoOptionsConfirm(SaveManagerLocalization.PopupBulkDeleteHeader(), new Color(1f, 0.25f, 0.25f), SaveManagerLocalization.PopupBulkDeleteBody(toDelete.Count, joinedNames), SaveManagerLocalization.PopupYesDelete(), SaveManagerLocalization.PopupCancel(), delegate { ExecuteBulkDelete(toDelete); });
        }

        /// <summary>
        /// For each name that passes the folder name check: delete the save through the game, clear
        /// its cached summary, uncheck it, remove and destroy its row, unindex it, and reset the
        /// info panel if it was the open save. Metadata for the whole collection is then removed in
        /// one call, followed by a rebuild that keeps the scroll position.
        /// </summary>
        public void ExecuteBulkDelete(IReadOnlyCollection<string> saveNamesToDelete)
        {
            var vanillaList = NativeSavesAccess.PageSaveFiles(PageSaves);
            foreach (string sn in saveNamesToDelete)
            {
                if (!SaveFolderOperations.IsSafeSaveFolderName(sn)) continue;
                SemiFunc.SaveFileDelete(sn);
                Es3SaveHelper.Invalidate(sn);
                Selection.Remove(sn);

                if (allRowElements.TryGetValue(sn, out var elem) && elem != null)
                {
                    vanillaList.Remove(elem);
                    // Unity destroys objects at the end of the frame. That is why the row is taken
                    // out of the page list here and out of the index on the next line, before the
                    // rebuild runs.
                    UnityEngine.Object.Destroy(elem.gameObject);
                }
                allRowElements.Remove(sn);

                if (string.Equals(NativeSavesAccess.PageCurrentSaveFileName(PageSaves), sn, StringComparison.OrdinalIgnoreCase))
                {
                    NativeSavesAccess.PageCurrentSaveFileName(PageSaves) = "";
                    PageSaves.GoBackToDefaultInfo();
                }
            }

            Catalog.RemoveSaveMetadata(saveNamesToDelete);
            NativeUiFactory.PlayConfirmSound();
            RebuildFilterSortAndLayout(true);
        }

        /// <summary>
        /// The checked saves that still have rows, or else the open save when it is indexed, or
        /// else an empty list. Duplicate and the toolbar Move button both use this order of
        /// preference.
        /// </summary>
        private List<string> GetTargetSavesForAction()
        {
            if (Selection.Count > 0) return Selection.CheckedSaves.Where(s => allRowElements.ContainsKey(s)).ToList();
            string cur = NativeSavesAccess.PageCurrentSaveFileName(PageSaves);
            if (!string.IsNullOrWhiteSpace(cur) && allRowElements.ContainsKey(cur)) return new List<string> { cur };
            return new List<string>();
        }

        /// <summary>
        /// Copies each target on disk and carries its catalog metadata over to the copy. A new row
        /// is created for each copy, and targets whose copy returns no folder are skipped. One
        /// rebuild runs after the loop, and the last copy is then opened in the info panel if the
        /// filter shows it.
        /// </summary>
        private void OnDuplicateClicked()
        {
            var targets = GetTargetSavesForAction();
            if (targets.Count == 0) { NativeUiFactory.PlayDenySound(); return; }
            string lastCreatedFolder = null;
            foreach (string orig in targets)
            {
                string dupFolder = Es3SaveHelper.DuplicateSaveWithEs3Rename(orig);
                if (string.IsNullOrEmpty(dupFolder)) continue;
                Catalog.CopySaveMetadata(orig, dupFolder);
                var backups = Es3SaveHelper.GetBackups(dupFolder);
                // The copy's backup list is read fresh for the new folder, so the row's backups
                // belong to the copy and not the source.
                InstantiateSaveRowElement(dupFolder, backups);
                lastCreatedFolder = dupFolder;
            }
            if (lastCreatedFolder != null)
            {
                NativeUiFactory.PlayConfirmSound();
                RebuildFilterSortAndLayout(true);
                if (allRowElements.TryGetValue(lastCreatedFolder, out var dupElem) && dupElem != null && dupElem.gameObject.activeSelf)
                    PageSaves.SaveFileSelected(lastCreatedFolder, NativeSavesAccess.ElemSaveFileBackups(dupElem));
            }
        }

        /// <summary>
        /// Creates an empty save slot from a team name, with a default name in the field. While a
        /// category filter is active, the new save is assigned to that category before its row is
        /// built, so the rebuild shows it. It is then opened if visible.
        /// </summary>
        private void PromptCreateBlankSave()
        {
            CloseCategoryPicker();
            NativeUiFactory.PlayConfirmSound();
            OpenTextInputPopup(SaveManagerLocalization.PopupNewSaveHeader(), SaveManagerLocalization.PopupNewSaveBody(), "R.E.P.O.", 60, false, delegate (string teamName)
            {
                string created = Es3SaveHelper.CreateBlankSaveSlot(teamName);
                // An empty result means no slot was created, and then no row is added.
                if (string.IsNullOrEmpty(created)) return;
                if (Catalog.Data.ActiveFilterKind == CategoryFilterKind.Category && !string.IsNullOrEmpty(Catalog.Data.ActiveCategoryId)) Catalog.AssignCategory(new[] { created }, Catalog.Data.ActiveCategoryId);
                var newElem = InstantiateSaveRowElement(created, new List<string>());
                RebuildFilterSortAndLayout(false);
                if (newElem != null && newElem.gameObject.activeSelf) PageSaves.SaveFileSelected(created, NativeSavesAccess.ElemSaveFileBackups(newElem));
            });
        }

        /// <summary>
        /// Exactly one checked save, if it is indexed. Or, with nothing checked, the open save if
        /// it is indexed. Two or more checked saves give null, which also disables the RENAME chip.
        /// </summary>
        private string GetSingleTargetSaveForRename()
        {
            if (Selection.Count == 1) { string target = Selection.CheckedSaves.First(); return allRowElements.ContainsKey(target) ? target : null; }
            if (Selection.Count == 0) { string cur = NativeSavesAccess.PageCurrentSaveFileName(PageSaves); if (!string.IsNullOrWhiteSpace(cur) && allRowElements.ContainsKey(cur)) return cur; }
            return null;
        }

        /// <summary>
        /// Closes both pickers, then asks for a new team name, with the current one filled in. If
        /// RenameSaveTeam reports failure, nothing changes. On success the row's details are
        /// refreshed before the rebuild, so sorting sees the new name.
        /// </summary>
        private void OnRenameSaveClicked()
        {
            CloseCategoryPicker();
            if (sortModal != null) sortModal.gameObject.SetActive(false);
            string targetSave = GetSingleTargetSaveForRename();
            if (string.IsNullOrEmpty(targetSave)) { NativeUiFactory.PlayDenySound(); return; }
            string currentName = Es3SaveHelper.ReadSummary(targetSave).TeamName;
            NativeUiFactory.PlayConfirmSound();
            OpenTextInputPopup(SaveManagerLocalization.PopupRenameSaveHeader(), SaveManagerLocalization.PopupRenameSaveBody(), currentName, 60, false, delegate (string newText)
            {
                if (!Es3SaveHelper.RenameSaveTeam(targetSave, newText)) return;
                if (allRowElements.TryGetValue(targetSave, out var elem) && elem != null)
                {
                    PageSaves.UpdateSaveDetails(elem, targetSave);
                    RebuildFilterSortAndLayout(true);
                    // The info panel is reloaded only when it was already showing this save and
                    // the row is still visible after the rebuild.
                    if (string.Equals(NativeSavesAccess.PageCurrentSaveFileName(PageSaves), targetSave, StringComparison.OrdinalIgnoreCase) && elem.gameObject.activeSelf)
                    {
                        PageSaves.SaveFileSelected(targetSave, NativeSavesAccess.ElemSaveFileBackups(elem));
                    }
                }
                else
                {
                    RebuildFilterSortAndLayout(true);
                }
            });
        }

        // 万が一バニラ側が単一削除を経由した場合の追従フック
        public void NotifyVanillaDeletedSingle(string deletedFolder)
        {
            if (string.IsNullOrWhiteSpace(deletedFolder)) return;
            Es3SaveHelper.Invalidate(deletedFolder);
            Selection.Remove(deletedFolder);
            allRowElements.Remove(deletedFolder);
            Catalog.RemoveSaveMetadata(new[] { deletedFolder });
            RebuildFilterSortAndLayout(true);
        }

        /// <summary>
        /// Two columns at x = ±66, 124 wide, with rows 21 apart starting at y = 46. The ninth mode
        /// (i = 8) spans 256 units centered on row 4, at y = 46 - 84 = -38. CLOSE sits below at y =
        /// -66. Labels are filled in later by RefreshSortPickerVisuals.
        /// </summary>
        private void BuildSortPickerModal(Transform parent, Vector2 center)
        {
            sortModal = NativeUiFactory.CreatePanel(parent, "SaveOrganizer_SortPicker", center, new Vector2(288f, 174f), new Color(0.04f, 0.06f, 0.10f, 0.98f), new Color(0.28f, 0.78f, 0.98f, 0.98f), false, true);
            sortModal.SetAsLastSibling();

            var titleContainer = new GameObject("SortTitle", typeof(RectTransform)) { layer = sortModal.gameObject.layer };
            var titleContainerRect = titleContainer.GetComponent<RectTransform>();
            titleContainerRect.SetParent(sortModal, false);
            titleContainerRect.anchoredPosition = new Vector2(0f, 70f);
            titleContainerRect.sizeDelta = new Vector2(260f, 18f);
            sortTitleLabel = NativeUiFactory.CreateLabel(titleContainerRect, "Label", uiFont, "", 9.5f, new Color(0.45f, 0.9f, 1f, 1f), TextAlignmentOptions.Center);

            var sortModes = (SaveSortMode[])Enum.GetValues(typeof(SaveSortMode));
            for (int i = 0; i < sortModes.Length && i < 9; i++)
            {
                var mode = sortModes[i];
                int col = i % 2;
                int row = i / 2;
                float x = i == 8 ? 0f : (col == 0 ? -66f : 66f);
                float w = i == 8 ? 256f : 124f;
                float y = 46f - row * 21f;
                // `mode` is declared inside the loop, so each chip's closure keeps its own sort
                // mode. Choosing one applies it, closes the modal, and rebuilds with the scroll
                // reset.
                sortModeChips[i] = NativeUiFactory.CreateChip(sortModal, $"SortOpt_{mode}", uiFont, "", new Vector2(x, y), new Vector2(w, 17f), 8.2f, delegate { Catalog.SetSortMode(mode, visibleSummaries.Count > 0 ? visibleSummaries : allSummaries); sortModal.gameObject.SetActive(false); NativeUiFactory.PlayConfirmSound(); RebuildFilterSortAndLayout(false); }, false);
            }
            sortCloseChip = NativeUiFactory.CreateChip(sortModal, "SortClose", uiFont, "CLOSE", new Vector2(0f, -66f), new Vector2(110f, 16f), 8.4f, delegate { sortModal.gameObject.SetActive(false); NativeUiFactory.PlayTickSound(); }, false);
            sortModal.gameObject.SetActive(false);
        }

        /// <summary>
        /// Layout: a title, then Uncategorized and New Category side by side at y = 44, a 2×3 grid
        /// of category buttons at y = 20, -1 and -22, and prev/close/next at y = -58. It starts
        /// hidden and is filled in by RefreshPickerVisuals when opened.
        /// </summary>
        private void BuildCategoryPickerModal(Transform parent, Vector2 center)
        {
            pickerModal = NativeUiFactory.CreatePanel(parent, "SaveOrganizer_CategoryPicker", center, new Vector2(288f, 162f), new Color(0.04f, 0.06f, 0.10f, 0.98f), new Color(0.95f, 0.62f, 0.15f, 0.98f), false, true);
            pickerModal.SetAsLastSibling();

            var pickerTitleContainer = new GameObject("PickerTitle", typeof(RectTransform)) { layer = pickerModal.gameObject.layer };
            var pickerTitleContainerRect = pickerTitleContainer.GetComponent<RectTransform>();
            pickerTitleContainerRect.SetParent(pickerModal, false);
            pickerTitleContainerRect.anchoredPosition = new Vector2(0f, 64f);
            pickerTitleContainerRect.sizeDelta = new Vector2(260f, 18f);
            pickerTitleLabel = NativeUiFactory.CreateLabel(pickerTitleContainerRect, "Label", uiFont, "", 9.5f, new Color(1f, 0.78f, 0.28f, 1f), TextAlignmentOptions.Center);
            // Passes a null category id, which ApplyCategoryPickerSelection sends on to
            // AssignCategory for the Uncategorized choice.
            pickerUncatChip = NativeUiFactory.CreateChip(pickerModal, "PickUncat", uiFont, "", new Vector2(-65f, 44f), new Vector2(124f, 16f), 8.2f, delegate { ApplyCategoryPickerSelection(null); }, false);
            pickerCreateNewChip = NativeUiFactory.CreateChip(pickerModal, "PickCreate", uiFont, "", new Vector2(65f, 44f), new Vector2(124f, 16f), 8.2f, delegate { PromptCreateCategoryAndAssignPending(); }, false);

            for (int i = 0; i < 6; i++)
            {
                int idx = i;
                int col = i % 2;
                int row = i / 2;
                float x = col == 0 ? -65f : 65f;
                float y = 20f - row * 21f;
                pickerCatChips[i] = NativeUiFactory.CreateChip(pickerModal, $"PickCat_{i}", uiFont, "", new Vector2(x, y), new Vector2(124f, 17f), 8.2f, delegate { string id = pickerCatIds[idx]; if (!string.IsNullOrEmpty(id)) ApplyCategoryPickerSelection(id); }, false);
            }
            pickerPrevChip = NativeUiFactory.CreateChip(pickerModal, "PickPrev", uiFont, "◀", new Vector2(-100f, -58f), new Vector2(36f, 16f), 8.2f, delegate { pickerPage = Mathf.Max(0, pickerPage - 1); NativeUiFactory.PlayTickSound(); RefreshPickerVisuals(); }, false);
            pickerCloseChip = NativeUiFactory.CreateChip(pickerModal, "PickClose", uiFont, "CLOSE", new Vector2(0f, -58f), new Vector2(110f, 16f), 8.4f, delegate { CloseCategoryPicker(); NativeUiFactory.PlayTickSound(); }, false);
            pickerNextChip = NativeUiFactory.CreateChip(pickerModal, "PickNext", uiFont, "▶", new Vector2(100f, -58f), new Vector2(36f, 16f), 8.2f, delegate { pickerPage += 1; NativeUiFactory.PlayTickSound(); RefreshPickerVisuals(); }, false);
            pickerModal.gameObject.SetActive(false);
        }

        /// <summary>
        /// Toggles the sort modal and closes the category picker first, so only one modal is open
        /// at a time. Its labels refresh only when it is being shown.
        /// </summary>
        private void OnOpenSortPickerClicked()
        {
            CloseCategoryPicker();
            if (sortModal == null) return;
            bool show = !sortModal.gameObject.activeSelf;
            // Moved last among its siblings before being shown, so it comes after any UI added to
            // the page since the build.
            sortModal.SetAsLastSibling();
            sortModal.gameObject.SetActive(show);
            if (show) RefreshSortPickerVisuals();
            NativeUiFactory.PlayConfirmSound();
        }

        private void RefreshSortPickerVisuals()
        {
            if (sortModal == null) return;
            if (sortTitleLabel != null) sortTitleLabel.text = SaveManagerLocalization.SortPickerTitle();
            if (sortCloseChip != null) sortCloseChip.SetText(SaveManagerLocalization.PickerClose());
            var sortModes = (SaveSortMode[])Enum.GetValues(typeof(SaveSortMode));
            for (int i = 0; i < sortModes.Length && i < sortModeChips.Length; i++)
            {
                var chip = sortModeChips[i];
                if (chip == null) continue;
                chip.SetText(SaveManagerLocalization.SortModeShortName(sortModes[i]));
                chip.IsActiveState = Catalog.Data.SortMode == sortModes[i];
            }
        }

        /// <summary>
        /// Opened from a row. If that row is part of a non-empty selection, every checked indexed
        /// save becomes a target; otherwise only the clicked row is. The picker always opens on its
        /// first page.
        /// </summary>
        public void OpenCategoryPickerForRow(string rowSaveFolder)
        {
            if (sortModal != null) sortModal.gameObject.SetActive(false);
            if (Selection.Count > 0 && Selection.IsChecked(rowSaveFolder)) pendingMoveTargets = Selection.CheckedSaves.Where(s => allRowElements.ContainsKey(s)).ToList();
            else pendingMoveTargets = new List<string> { rowSaveFolder };

            pickerPage = 0;
            if (pickerModal != null) { pickerModal.SetAsLastSibling(); pickerModal.gameObject.SetActive(true); RefreshPickerVisuals(); }
            NativeUiFactory.PlayConfirmSound();
        }

        /// <summary>
        /// Toolbar version. It uses the shared target rule and plays a deny sound without opening
        /// when there is nothing to move.
        /// </summary>
        private void OnOpenCategoryPickerClicked()
        {
            if (sortModal != null) sortModal.gameObject.SetActive(false);
            var targets = GetTargetSavesForAction();
            if (targets.Count == 0) { NativeUiFactory.PlayDenySound(); return; }
            pendingMoveTargets = targets;
            pickerPage = 0;
            if (pickerModal != null) { pickerModal.SetAsLastSibling(); pickerModal.gameObject.SetActive(true); RefreshPickerVisuals(); }
            NativeUiFactory.PlayConfirmSound();
        }

        /// <summary>
        /// Six categories per page, with the page clamped. For example, 13 categories give ceil(13
        /// / 6) = 3 pages, and the last page shows one button. The arrows appear only above six
        /// categories. The title shows how many saves are about to be moved.
        /// </summary>
        private void RefreshPickerVisuals()
        {
            if (pickerModal == null) return;
            if (pickerTitleLabel != null) pickerTitleLabel.text = SaveManagerLocalization.PickerTitle(pendingMoveTargets.Count);
            if (pickerUncatChip != null) pickerUncatChip.SetText(SaveManagerLocalization.PickerUncategorized());
            if (pickerCreateNewChip != null) { pickerCreateNewChip.SetText(SaveManagerLocalization.TabNewCategory()); pickerCreateNewChip.SetTheme(new Color(0.06f, 0.24f, 0.18f, 0.96f), new Color(0.12f, 0.56f, 0.42f, 0.98f), new Color(0.24f, 0.78f, 0.58f, 0.92f), new Color(0.75f, 1f, 0.9f, 1f)); }
            if (pickerCloseChip != null) pickerCloseChip.SetText(SaveManagerLocalization.PickerClose());

            var cats = Catalog.GetCategories();
            int pages = Mathf.Max(1, Mathf.CeilToInt(cats.Count / 6f));
            pickerPage = Mathf.Clamp(pickerPage, 0, pages - 1);
            if (pickerPrevChip != null) { pickerPrevChip.IsDisabled = pickerPage <= 0; pickerPrevChip.gameObject.SetActive(cats.Count > 6); }
            if (pickerNextChip != null) { pickerNextChip.IsDisabled = pickerPage >= pages - 1; pickerNextChip.gameObject.SetActive(cats.Count > 6); }

            for (int i = 0; i < 6; i++)
            {
                int idx = pickerPage * 6 + i;
                var chip = pickerCatChips[i];
                if (chip == null) continue;
                if (idx < cats.Count)
                {
                    var cat = cats[idx];
                    pickerCatIds[i] = cat.Id;
                    chip.gameObject.SetActive(true);
                    chip.SetText(cat.Name);
                    var col = NativeUiFactory.HexColor(cat.ColorHex, 1f);
                    // Fill at 24% of the category color, a mid tone at 72%, the full color as the
                    // accent, and white text.
                    chip.SetTheme(new Color(col.r * 0.24f, col.g * 0.24f, col.b * 0.24f, 0.96f), new Color(col.r * 0.72f, col.g * 0.72f, col.b * 0.72f, 0.98f), col, Color.white);
                }
                else { pickerCatIds[i] = null; chip.gameObject.SetActive(false); }
            }
        }

        /// <summary>
        /// Assigns the pending targets, with a null id for Uncategorized, and clears the selection
        /// only when there were targets. Closing afterwards empties the pending list.
        /// </summary>
        private void ApplyCategoryPickerSelection(string categoryId)
        {
            if (pendingMoveTargets.Count > 0) { Catalog.AssignCategory(pendingMoveTargets, categoryId); Selection.Clear(); }
            CloseCategoryPicker();
            NativeUiFactory.PlayConfirmSound();
            RebuildFilterSortAndLayout(true);
        }

        /// <summary>
        /// Copies the targets before CloseCategoryPicker clears the shared list, because the
        /// popup's callback runs later. Blank names are ignored. The new category then receives the
        /// copied saves, becomes the active filter, and is paged into view.
        /// </summary>
        private void PromptCreateCategoryAndAssignPending()
        {
            var targetsCopy = pendingMoveTargets.ToList();
            CloseCategoryPicker();
            OpenTextInputPopup(SaveManagerLocalization.PopupNewCategoryHeader(), SaveManagerLocalization.PopupNewCategoryBody(), "", 28, false, delegate (string text)
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                var created = Catalog.CreateCategory(text);
                if (targetsCopy.Count > 0) { Catalog.AssignCategory(targetsCopy, created.Id); Selection.Clear(); }
                Catalog.SetFilter(CategoryFilterKind.Category, created.Id);
                JumpToCategoryPage(created.Id);
                RebuildFilterSortAndLayout(false);
            });
        }

        /// <summary>
        /// Hides the picker and forgets its targets. Several actions call it first so a stale
        /// picker cannot later assign saves.
        /// </summary>
        private void CloseCategoryPicker()
        {
            if (pickerModal != null) pickerModal.gameObject.SetActive(false);
            pendingMoveTargets.Clear();
        }

        /// <summary>
        /// Does nothing without a MenuManager, and closes any pages added on top before opening the
        /// text popup. The confirm wrapper calls onConfirm, which may be null, and then plays the
        /// confirm sound.
        /// </summary>
        private void OpenTextInputPopup(string header, string body, string defaultText, int maxLength, bool allowEmpty, UnityAction<string> onConfirm)
        {
            if (MenuManager.instance == null) return;
            MenuManager.instance.PageCloseAllAddedOnTop();
            MenuManager.instance.PagePopUpTextInput(header, null, new Color(1f, 0.58f, 0.12f), body, null, defaultText, SaveManagerLocalization.PopupConfirm(), null, false, maxLength, allowEmpty, delegate (string text) { onConfirm?.Invoke(text); NativeUiFactory.PlayConfirmSound(); }, null);
        }

        private void OpenTwoOptionsConfirm(string header, Color headerColor, string body, string confirmLabel, string cancelLabel, UnityAction onConfirm)
        {
            if (MenuManager.instance == null || popupHelper == null) return;
            // New events every time, so listeners from an earlier confirm cannot fire. option2
            // stays empty, so the cancel choice runs no callback here.
            popupHelper.option1Event = new UnityEvent();
            popupHelper.option2Event = new UnityEvent();
            popupHelper.option1Event.AddListener(onConfirm);
            MenuManager.instance.PageCloseAllAddedOnTop();
            MenuManager.instance.PagePopUpTwoOptions(popupHelper, header, null, headerColor, body, null, confirmLabel, null, cancelLabel, null, true);
        }
    }
}
