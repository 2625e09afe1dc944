/*
 * Hooks the game's save menu and save logic with Harmony so the organizer stays in step with
 * vanilla behaviour. Menu patches attach a SaveManagerController to MenuPageSaves and reuse it in
 * later hooks. Those hooks sync saves, apply the slot cap, report single deletes and restores, and
 * refresh rows when save details change. StatsManager patches assign newly created saves to the
 * active category filter. They also rewrite SaveGame so the kept backup count comes from config,
 * and a postfix deletes backups beyond the configured limit. A prefix/postfix pair around
 * OnDeleteGame passes the deleted folder name through a static field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Lorrato.RepoSaveOrganizer.Core;
using UnityEngine;

namespace Lorrato.RepoSaveOrganizer
{
    [HarmonyPatch]
    internal static class SaveManagerPatches
    {
        /// <summary>
        /// Carries the save folder name from the OnDeleteGame prefix to its postfix, and is cleared
        /// after the controller is notified. It is shared static state, so the prefix and postfix
        /// of one call must run back to back.
        /// </summary>
        private static string pendingDeleteFolderName = null;

        [HarmonyPatch(typeof(MenuPageSaves), "Start")]
        [HarmonyPrefix]
        private static void MenuPageSaves_Start_Prefix(MenuPageSaves __instance)
        {
            // Reuses a controller already on the page or adds one, so the page never gets a second
            // controller.
            SaveManagerController controller = __instance.GetComponent<SaveManagerController>() ?? __instance.gameObject.AddComponent<SaveManagerController>();
            controller.Initialize(__instance);
        }

        /// <summary>
        /// After navigation settles, make sure the initial saves are synced with the organizer.
        /// </summary>
        [HarmonyPatch(typeof(MenuPageSaves), "UpdateNewGameNavigation")]
        [HarmonyPostfix]
        private static void MenuPageSaves_UpdateNewGameNavigation_Postfix(MenuPageSaves __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Adds the controller if Start has not attached one yet, so the sync always has a
            // target.
            SaveManagerController controller = __instance.GetComponent<SaveManagerController>()
                ?? __instance.gameObject.AddComponent<SaveManagerController>();

            controller.EnsureInitialSavesSynced();
        }

        /// <summary>
        /// Save slot cap from config before vanilla dynamic creation / animation.
        /// </summary>
        [HarmonyPatch(typeof(MenuPageSaves), "OnNewGame")]
        [HarmonyPrefix]
        private static void MenuPageSaves_OnNewGame_Prefix(MenuPageSaves __instance)
        {
            SaveManagerController controller = __instance.GetComponent<SaveManagerController>();
            // Does nothing when no controller is attached; unlike the Start and navigation hooks,
            // this one never adds it.
            controller?.ApplySaveSlotLimit();
        }

        [HarmonyPatch(typeof(MenuPageSaves), "OnDeleteGame")]
        [HarmonyPrefix]
        private static void MenuPageSaves_OnDeleteGame_Prefix(MenuPageSaves __instance)
        {
            // Captured before the vanilla delete runs, so the postfix reports the name the page
            // held at the start of the delete.
            pendingDeleteFolderName = NativeSavesAccess.PageCurrentSaveFileName(__instance);
        }

        [HarmonyPatch(typeof(MenuPageSaves), "OnDeleteGame")]
        [HarmonyPostfix]
        private static void MenuPageSaves_OnDeleteGame_Postfix(MenuPageSaves __instance)
        {
            // A blank captured name skips notification. The field is cleared only on the notified
            // path.
            if (!string.IsNullOrWhiteSpace(pendingDeleteFolderName))
            {
                SaveManagerController controller = __instance.GetComponent<SaveManagerController>();
                controller?.NotifyVanillaDeletedSingle(pendingDeleteFolderName);
                pendingDeleteFolderName = null;
            }
        }

        [HarmonyPatch(typeof(MenuPageSaves), "OnRestoreSave")]
        [HarmonyPostfix]
        private static void MenuPageSaves_OnRestoreSave_Postfix(MenuPageSaves __instance)
        {
            string activeFile = NativeSavesAccess.PageCurrentSaveFileName(__instance);
            if (!string.IsNullOrWhiteSpace(activeFile))
            {
                SaveManagerController controller = __instance.GetComponent<SaveManagerController>();
                controller?.RefreshSingleRow(activeFile);
            }
        }

        [HarmonyPatch(typeof(MenuPageSaves), "UpdateSaveDetails")]
        [HarmonyPostfix]
        private static void MenuPageSaves_UpdateSaveDetails_Postfix(MenuElementSaveFile _menuSaveFile, string _saveFileName)
        {
            if (_menuSaveFile == null || string.IsNullOrWhiteSpace(_saveFileName))
            {
                return;
            }

            // The cached data for this save is invalidated first, so the row refresh reads the
            // updated details.
            Es3SaveHelper.Invalidate(_saveFileName);
            SaveRowView view = _menuSaveFile.GetComponent<SaveRowView>();
            if (view != null)
            {
                view.RefreshVisuals();
                // Filter, sort and layout are rebuilt only for rows that have a SaveRowView; a
                // null ActiveInstance skips the rebuild.
                SaveManagerController.ActiveInstance?.RebuildFilterSortAndLayout(true);
            }
        }

        [HarmonyPatch(typeof(MenuElementSaveFile), "Update")]
        [HarmonyPrefix]
        private static bool MenuElementSaveFile_Update_Prefix(MenuElementSaveFile __instance)
        {
            // Returning false skips the vanilla row Update for this frame, so the row's own click
            // handling does not fire while the guard is blocking.
            if (SaveManagerClickGuard.ShouldBlockParentRowClick())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// When a save file is created while a category filter is active, assign the current save to that category.
        /// </summary>
        [HarmonyPatch(typeof(StatsManager), "SaveFileCreate")]
        [HarmonyPostfix]
        private static void StatsManager_SaveFileCreate_Postfix(StatsManager __instance)
        {
            try
            {
                string currentName = NativeSavesAccess.StatsSaveFileCurrent(__instance);
                if (string.IsNullOrWhiteSpace(currentName))
                {
                    return;
                }

                SaveManagerCatalog catalog = Plugin.GetSharedCatalog();
                // Assignment happens only under a Category filter with a non-empty id. Other
                // filter kinds leave the new save unassigned.
                if (catalog.Data.ActiveFilterKind == CategoryFilterKind.Category
                    && !string.IsNullOrEmpty(catalog.Data.ActiveCategoryId))
                {
                    catalog.AssignCategory(new[] { currentName }, catalog.Data.ActiveCategoryId);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and never propagate into the game's save
                // creation.
                Plugin.Log.LogWarning($"[SaveManager] Auto-assign category on SaveFileCreate warning: {ex.Message}");
            }
        }

        /// <summary>
        /// Called from the SaveGame transpiler. It falls back to 10 when the config entry is null
        /// and never returns less than 1; for example, a configured 0 or -5 becomes 1.
        /// </summary>
        public static int GetConfiguredMaxBackups()
        {
            int limit = Plugin.MaxBackupsPerSave != null ? Plugin.MaxBackupsPerSave.Value : 10;
            return Math.Max(1, limit);
        }

        [HarmonyPatch(typeof(StatsManager), "SaveGame")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> StatsManager_SaveGame_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo configLimitProvider = AccessTools.Method(typeof(SaveManagerPatches), "GetConfiguredMaxBackups");
            if (configLimitProvider == null)
            {
                // If the provider method cannot be resolved, the original instructions are
                // returned untouched.
                return code;
            }

            // Looks for the first constant 3, in short or one-byte form, that is immediately
            // followed by a call to a method named Skip. If no such pair exists, nothing is
            // changed.
            for (int i = 0; i < code.Count - 1; i++)
            {
                bool isConstThree = code[i].opcode == OpCodes.Ldc_I4_3 || (code[i].opcode == OpCodes.Ldc_I4_S && code[i].operand != null && Convert.ToInt32(code[i].operand) == 3);
                if (isConstThree && code[i + 1].operand is MethodInfo targetMethod && targetMethod.Name == "Skip")
                {
                    // Only the constant is replaced. The call pushes an int just as the constant
                    // did, so Skip receives the configured count and the stack shape is unchanged.
                    code[i] = new CodeInstruction(OpCodes.Call, configLimitProvider);
                    break;
                }
            }

            return code;
        }

        [HarmonyPatch(typeof(StatsManager), "SaveGame")]
        [HarmonyPrefix]
        private static void StatsManager_SaveGame_Prefix(string fileName, out bool __state)
        {
            // __state records whether this save is new: it is true only when the save's .es3 file
            // does not exist yet under SavesRoot/fileName. A blank name leaves it false.
            __state = false;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            string fileDataPath = Path.Combine(Es3SaveHelper.SavesRoot, fileName, fileName + ".es3");
            __state = !File.Exists(fileDataPath);
        }

        [HarmonyPatch(typeof(StatsManager), "SaveGame")]
        [HarmonyPostfix]
        private static void StatsManager_SaveGame_Postfix(StatsManager __instance, string fileName, bool __state)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            // Invalidated after every save so later reads see the freshly written data.
            Es3SaveHelper.Invalidate(fileName);

            // A new save gets the active category only if it has none yet, so a save already
            // assigned by the SaveFileCreate hook is not reassigned.
            if (__state)
            {
                SaveManagerCatalog catalog = Plugin.GetSharedCatalog();
                if (catalog.Data.ActiveFilterKind == CategoryFilterKind.Category
                    && !string.IsNullOrEmpty(catalog.Data.ActiveCategoryId)
                    && catalog.GetSaveCategory(fileName) == null)
                {
                    catalog.AssignCategory(new[] { fileName }, catalog.Data.ActiveCategoryId);
                }
            }

            try
            {
                // A limit of zero or below disables pruning here, unlike GetConfiguredMaxBackups,
                // which clamps to 1. Backups after the first limit entries returned by
                // SaveFileGetBackups are deleted; for example, limit 10 with 13 backups removes
                // the last 3 in that order.
                int limit = Plugin.MaxBackupsPerSave != null ? Plugin.MaxBackupsPerSave.Value : 10;
                if (limit > 0)
                {
                    string root = Es3SaveHelper.SavesRoot;
                    string saveDir = Path.Combine(root, fileName);
                    var backupFilesToDelete = __instance.SaveFileGetBackups(fileName, root).Skip(limit);
                    foreach (string backup in backupFilesToDelete)
                    {
                        // Each backup name becomes saveDir/name.es3 before deletion. Any exception
                        // during pruning is swallowed so the save itself is not affected.
                        SemiFunc.DeleteFileSafe(Path.Combine(saveDir, backup + ".es3"));
                    }
                }
            }
            catch
            {
            }
        }
    }
}
