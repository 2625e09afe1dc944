/*
 * Adds per-row controls to a save-file menu row and keeps them in sync with a
 * SaveManagerController. Attach stores the row element and controller, widens the row's text
 * margins once, and builds its widgets once. Those widgets are a tint overlay, a left accent bar,
 * a checkbox chip with a drawn tick, and pin, up and down chips. Chip clicks and
 * right-click-while-hovered forward the row's folder name to the controller. RefreshVisuals reads
 * the controller's Selection and Catalog to recolour the widgets and rebuild the header text with
 * pin and category badges. Until Attach runs, the handlers, Update and RefreshVisuals all return
 * early, because controller is null.
 */
using System;
using Lorrato.RepoSaveOrganizer.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrato.RepoSaveOrganizer
{
    internal sealed class SaveRowView : MonoBehaviour
    {
        private MenuElementSaveFile element;
        private SaveManagerController controller;
        private RectTransform rowRect;
        private Image accentBar;
        private Image checkedTintOverlay;
        private NativeMenuChip checkChip;
        private GameObject checkMarkGraphic;
        private NativeMenuChip pinChip;
        private NativeMenuChip upChip;
        private NativeMenuChip downChip;

        // Original text margins, captured before they are widened to make room for the row controls
        private bool marginsAdjusted = false;
        private Vector4 origHeaderMargin;
        private Vector4 origLevelMargin;
        private Vector4 origDateMargin;
        private Vector4 origInfoMargin;

        /// <summary>
        /// Yields "" while no element is attached. Every handler treats an empty name as "not
        /// ready" and does nothing.
        /// </summary>
        public string SaveFolderName => element != null ? NativeSavesAccess.ElemSaveFileName(element) : "";

        public void Attach(MenuElementSaveFile targetElement, SaveManagerController owner)
        {
            element = targetElement;
            controller = owner;
            // Without a RectTransform, Attach stops right after storing element and controller. No
            // margins are changed, no widgets are built, and no refresh happens here.
            rowRect = targetElement.GetComponent<RectTransform>();
            if (rowRect == null)
            {
                return;
            }

            // The header's font may be null. It is also passed on to every chip created below.
            var font = targetElement.saveFileHeader ? targetElement.saveFileHeader.font : null;
            NativeUiFactory.EnsureJapaneseFallback(font);

            // The marginsAdjusted flag makes repeated Attach calls on the same component leave the
            // margins alone, so the offsets don't stack.
            AdjustTextMarginsOnce();

            // Spawn child widgets once per row lifecycle
            if (checkChip == null)
            {
                // A null checkChip is the only sign the widgets haven't been built, so they are
                // spawned once per component.
                BuildRowWidgets(font);
            }

            // Refreshing on every Attach makes a re-bound row show the state of the folder it now
            // holds.
            RefreshVisuals();
        }

        private void AdjustTextMarginsOnce()
        {
            if (marginsAdjusted || element == null)
            {
                return;
            }
            // The flag is set before any adjustment, so a row whose text fields were missing at
            // this point is never retried.
            marginsAdjusted = true;

            // Widen each text element's margins to leave room for our controls
            if (element.saveFileHeader != null)
            {
                origHeaderMargin = element.saveFileHeader.margin;
                // TMP margins are (left, top, right, bottom). The header gains 21 on the left for
                // the check and pin column and 4 on the right.
                element.saveFileHeader.margin = new Vector4(origHeaderMargin.x + 21f, origHeaderMargin.y, origHeaderMargin.z + 4f, origHeaderMargin.w);
                element.saveFileHeader.richText = true;  // Allows the colored badge tags
                element.saveFileHeader.overflowMode = TextOverflowModes.Ellipsis;  // Prevent long backup titles from overlapping
            }
            if (element.saveFileHeaderLevel != null)
            {
                origLevelMargin = element.saveFileHeaderLevel.margin;
                element.saveFileHeaderLevel.margin = new Vector4(origLevelMargin.x + 21f, origLevelMargin.y, origLevelMargin.z, origLevelMargin.w);
            }
            if (element.saveFileHeaderDate != null)
            {
                origDateMargin = element.saveFileHeaderDate.margin;
                // The date and info rows each gain 19 on the right, which clears the up and down
                // chip column.
                element.saveFileHeaderDate.margin = new Vector4(origDateMargin.x, origDateMargin.y, origDateMargin.z + 19f, origDateMargin.w);
            }
            if (element.saveFileInfoRow1 != null)
            {
                origInfoMargin = element.saveFileInfoRow1.margin;
                element.saveFileInfoRow1.margin = new Vector4(origInfoMargin.x, origInfoMargin.y, origInfoMargin.z + 19f, origInfoMargin.w);
            }
        }

        private void BuildRowWidgets(TMP_FontAsset font)
        {
            if (rowRect == null)
            {
                return;
            }

            // Falls back to 310x44 whenever the rect reports 10 or less in a dimension, so the
            // chip positions are computed from a plausible size.
            float rowWidth = rowRect.rect.width > 10f ? rowRect.rect.width : 310f;
            float rowHeight = rowRect.rect.height > 10f ? rowRect.rect.height : 44f;

            // Solid Tint Background Layer (Sits behind everything)
            var bgObj = new GameObject("CheckedOverlay" + NativeUiFactory.ScrollSkipSuffix, typeof(RectTransform), typeof(Image));
            bgObj.layer = rowRect.gameObject.layer;
            var bgRt = bgObj.GetComponent<RectTransform>();
            // Parenting with worldPositionStays false, together with full-stretch anchors and zero
            // offsets, makes the overlay fill the row exactly.
            bgRt.SetParent(rowRect, false);
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;
            checkedTintOverlay = bgObj.GetComponent<Image>();
            checkedTintOverlay.sprite = NativeUiFactory.GetWhiteSprite();
            checkedTintOverlay.color = Color.clear;
            // Neither the overlay nor the bar takes raycasts, so clicks still reach the row and
            // its chips.
            checkedTintOverlay.raycastTarget = false;

            // Left Vertical Accent Bar
            var barObj = new GameObject("AccentBar" + NativeUiFactory.ScrollSkipSuffix, typeof(RectTransform), typeof(Image));
            barObj.layer = rowRect.gameObject.layer;
            var barRt = barObj.GetComponent<RectTransform>();
            barRt.SetParent(rowRect, false);
            barRt.anchorMin = new Vector2(0f, 0f);
            barRt.anchorMax = new Vector2(0f, 1f);
            barRt.pivot = new Vector2(0f, 0.5f);
            barRt.anchoredPosition = new Vector2(0f, 0f);
            // The anchors span the full height, so this size gives a bar 2.5 wide with a 1-unit
            // inset at the top and bottom.
            barRt.sizeDelta = new Vector2(2.5f, -2f);
            accentBar = barObj.GetComponent<Image>();
            accentBar.sprite = NativeUiFactory.GetWhiteSprite();
            accentBar.color = Color.clear;
            accentBar.raycastTarget = false;

            // Row control buttons
            float controlsX = -rowWidth * 0.5f + 11.5f;
            float colHeaderX = rowWidth * 0.5f - 10f;
            float colPadY = rowHeight * 0.25f;
            float belowPadY = -rowHeight * 0.25f;

            // CHECKMARK CHIP: 15x15 with empty text; the checkmark is drawn as a graphic.
            checkChip = NativeUiFactory.CreateChip(rowRect, "CheckBtn", font, "", new Vector2(controlsX, colPadY), new Vector2(15f, 15f), 10.5f, OnCheckClicked, true, false);
            checkChip.BlockParentRow = true;
            checkChip.TooltipProvider = SaveManagerLocalization.HintCheck;

            // Line-art checkmark graphic centered in the chip
            checkMarkGraphic = new GameObject("VectorCheck" + NativeUiFactory.ScrollSkipSuffix, typeof(RectTransform));
            checkMarkGraphic.layer = rowRect.gameObject.layer;
            var cmRoot = checkMarkGraphic.GetComponent<RectTransform>();
            cmRoot.SetParent(checkChip.Rect, false);
            cmRoot.anchoredPosition = Vector2.zero;
            // The tick's two legs are placed inside this 12x12 box, relative to its centre.
            cmRoot.sizeDelta = new Vector2(12f, 12f);

            // Helper method to spawn checkmark line segments
            void SpawnCheckLine(string legName, Vector2 pos, Vector2 sz, float rotZ)
            {
                var lObj = new GameObject(legName + NativeUiFactory.ScrollSkipSuffix, typeof(RectTransform), typeof(Image)) { layer = rowRect.gameObject.layer };
                var lRt = lObj.GetComponent<RectTransform>();
                lRt.SetParent(cmRoot, false);
                lRt.anchoredPosition = pos;
                lRt.sizeDelta = sz;
                lRt.localRotation = Quaternion.Euler(0f, 0f, rotZ);
                var lImg = lObj.GetComponent<Image>();
                lImg.sprite = NativeUiFactory.GetWhiteSprite();
                lImg.color = Color.white;
                lImg.raycastTarget = false;
            }

            // Checkmark coordinates (Bottom left short leg, top right long leg)
            SpawnCheckLine("ShortLeg", new Vector2(-2.1f, -0.8f), new Vector2(4.4f, 2f), -42f);
            SpawnCheckLine("LongLeg", new Vector2(1.7f, 0.5f), new Vector2(7.6f, 2f), 46f);

            // Initially hide checkmark graphic
            checkMarkGraphic.SetActive(false);

            // Below row stays a star; MOVE uses ▲/▼ so UP/DOWN are always unambiguous.
            pinChip = NativeUiFactory.CreateChip(rowRect, "PinBtn", font, "★", new Vector2(controlsX, belowPadY), new Vector2(15f, 15f), 9.5f, OnPinClicked, true, false);
            pinChip.BlockParentRow = true;
            pinChip.TooltipProvider = SaveManagerLocalization.HintPin;
            // The up chip passes -1 and the down chip passes +1 to the controller as the move
            // delta.
            upChip = NativeUiFactory.CreateChip(rowRect, "MoveUpBtn", font, "▲", new Vector2(colHeaderX, colPadY), new Vector2(14f, 13.5f), 8.5f, () => OnMoveClicked(-1), true, false);
            upChip.BlockParentRow = true;
            upChip.TooltipProvider = SaveManagerLocalization.HintMoveOrder;
            downChip = NativeUiFactory.CreateChip(rowRect, "MoveDownBtn", font, "▼", new Vector2(colHeaderX, belowPadY), new Vector2(14f, 13.5f), 8.5f, () => OnMoveClicked(1), true, false);
            downChip.BlockParentRow = true;
            downChip.TooltipProvider = SaveManagerLocalization.HintMoveOrder;

            // Moving each widget to last sibling in this order places them after the row's own
            // children. The tint ends up lowest and the down chip topmost, since later siblings
            // draw over earlier ones.
            checkedTintOverlay.transform.SetAsLastSibling();
            accentBar.transform.SetAsLastSibling();
            checkChip.transform.SetAsLastSibling();
            pinChip.transform.SetAsLastSibling();
            upChip.transform.SetAsLastSibling();
            downChip.transform.SetAsLastSibling();
        }

        private void OnCheckClicked()
        {
            if (controller == null || string.IsNullOrEmpty(SaveFolderName))
            {
                return;
            }
            // Holding either Shift key passes true as the second ToggleRowChecked argument.
            bool range = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            controller.ToggleRowChecked(SaveFolderName, range);
            NativeUiFactory.PlayTickSound();
        }

        private void OnPinClicked()
        {
            if (controller == null || string.IsNullOrEmpty(SaveFolderName))
            {
                return;
            }
            controller.ToggleRowPinned(SaveFolderName);
            NativeUiFactory.PlayConfirmSound();
        }

        private void OnMoveClicked(int delta)
        {
            if (controller == null || string.IsNullOrEmpty(SaveFolderName))
            {
                return;
            }
            // MoveRowManual's result picks the sound: a tick on success, a deny sound when the
            // move is refused.
            if (controller.MoveRowManual(SaveFolderName, delta))
            {
                NativeUiFactory.PlayTickSound();
            }
            else
            {
                NativeUiFactory.PlayDenySound();
            }
        }

        private void Update()
        {
            if (element == null || controller == null)
            {
                return;
            }

            // Every row polls the right mouse button each frame, but only the row whose hover
            // component reports hovering opens the picker.
            if (Input.GetMouseButtonDown(1))
            {
                // When the click guard says so, the right-click is ignored for this row and no
                // picker opens.
                if (SaveManagerClickGuard.ShouldBlockParentRowClick())
                {
                    return;
                }
                var hover = element.GetComponent<MenuElementHover>();
                if (NativeSavesAccess.IsHovering(hover) && !string.IsNullOrEmpty(SaveFolderName))
                {
                    controller.OpenCategoryPickerForRow(SaveFolderName);
                }
            }
        }

        public void RefreshVisuals()
        {
            if (element == null || controller == null || string.IsNullOrEmpty(SaveFolderName))
            {
                return;
            }

            bool checkedState = controller.Selection.IsChecked(SaveFolderName);
            bool pinnedState = controller.Catalog.IsPinned(SaveFolderName);
            var category = controller.Catalog.GetSaveCategory(SaveFolderName);

            // Update Checkbox State & Graphic
            if (checkChip != null)
            {
                checkChip.IsActiveState = checkedState;
                // Text is cleared on each refresh because the drawn tick, not chip text, shows the
                // checked state.
                checkChip.SetText("");
                if (checkMarkGraphic != null)
                {
                    checkMarkGraphic.SetActive(checkedState);
                }
                // Of the four theme colours, only the third changes with checked state, switching
                // to a brighter cyan.
                checkChip.SetTheme(
                    new Color(0.08f, 0.1f, 0.14f, 0.92f),
                    new Color(0.04f, 0.62f, 0.82f, 0.98f),
                    checkedState ? new Color(0.55f, 0.96f, 1f, 1f) : new Color(0.38f, 0.44f, 0.54f, 0.85f),
                    Color.white);
            }

            // Update Pin State
            if (pinChip != null)
            {
                pinChip.IsActiveState = pinnedState;
                // A filled star marks a pinned row and a hollow star an unpinned one.
                pinChip.SetText(pinnedState ? "★" : "☆");
                pinChip.SetTheme(
                    new Color(0.08f, 0.1f, 0.14f, 0.78f),
                    new Color(0.78f, 0.52f, 0.05f, 0.96f),
                    pinnedState ? new Color(1f, 0.86f, 0.25f, 1f) : new Color(0.30f, 0.34f, 0.42f, 0.65f),
                    pinnedState ? new Color(1f, 0.95f, 0.55f, 1f) : new Color(0.58f, 0.62f, 0.7f, 0.80f));
            }
            if (upChip != null)
            {
                upChip.SetTheme(
                    new Color(0.08f, 0.1f, 0.14f, 0.80f),
                    new Color(0.25f, 0.45f, 0.70f, 0.95f),
                    new Color(0.30f, 0.36f, 0.45f, 0.70f),
                    new Color(0.75f, 0.82f, 0.90f, 0.90f));
            }
            if (downChip != null)
            {
                downChip.SetTheme(
                    new Color(0.08f, 0.1f, 0.14f, 0.80f),
                    new Color(0.25f, 0.45f, 0.70f, 0.95f),
                    new Color(0.30f, 0.36f, 0.45f, 0.70f),
                    new Color(0.75f, 0.82f, 0.90f, 0.90f));
            }

            // File Card Selection Highlight & Left Indicator Bar
            if (checkedTintOverlay != null)
            {
                checkedTintOverlay.color = checkedState ? new Color(0.05f, 0.65f, 0.88f, 0.16f) : Color.clear;
            }

            if (accentBar != null)
            {
                // The bar colour follows a priority order: checked (cyan), then pinned (gold),
                // then the category colour, then clear.
                if (checkedState)
                {
                    accentBar.color = new Color(0.20f, 0.90f, 1f, 1f);
                }
                else if (pinnedState)
                {
                    accentBar.color = new Color(1f, 0.82f, 0.18f, 1f);
                }
                else if (category != null)
                {
                    // Uses the category's hex colour at 0.95 alpha.
                    accentBar.color = NativeUiFactory.HexColor(category.ColorHex, 0.95f);
                }
                else
                {
                    accentBar.color = Color.clear;
                }
            }

            // Header Badge Prefix
            DecorateHeaderBadge(pinnedState, category);
        }

        public void DecorateHeaderBadge(bool isPinned, SaveCategory category)
        {
            if (element == null || element.saveFileHeader == null)
            {
                return;
            }

            var backupNames = NativeSavesAccess.ElemSaveFileBackups(element);
            SaveSummary summary = Es3SaveHelper.ReadSummary(SaveFolderName, backupNames);
            // When the summary is invalid and there are no backups, the header keeps whatever text
            // it already had.
            if (!summary.IsValid && (backupNames == null || backupNames.Count == 0))
            {
                return;
            }

            // A blank team name is shown as "R.E.P.O.".
            string teamName = string.IsNullOrWhiteSpace(summary.TeamName) ? "R.E.P.O." : summary.TeamName;
            string prefix = "";
            if (isPinned)
            {
                prefix += "<color=#FFD166>★</color> ";
            }
            if (category != null)
            {
                // The category name is escaped, but ColorHex is inserted into the colour tag as
                // stored.
                prefix += $"<size=76%><color=#{category.ColorHex}>[{EscapeTmp(category.Name)}]</color></size> ";
            }

            // Wrap teamName in <noparse> so its text cannot alter our colored prefix
            element.saveFileHeader.text = $"{prefix}<noparse>{teamName}</noparse>";
        }

        private static string EscapeTmp(string value)
        {
            // Angle brackets become single angle quotation marks, so a category name can't open or
            // close TMP tags. A null or empty name yields "".
            return string.IsNullOrEmpty(value) ? "" : value.Replace("<", "‹").Replace(">", "›");
        }
    }
}
