/*
 * Gives the organizer typed access to private fields and one private method of the game's menu,
 * stats and scroll classes, through Harmony's AccessTools. Each FieldRef is a delegate that
 * returns a ref to the named field on the instance passed in, so a caller can both read and assign
 * through it. Every lookup runs once, in the static initializer, when the class is first used. The
 * wrappers at the end turn a null page or hover element into false instead of a call on null.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Lorrato.RepoSaveOrganizer;

/// <summary>
/// The game's private state that the organizer reads and writes, by reference.
/// </summary>
internal static class NativeSavesAccess
{
    /// <summary>
    /// The ref reaches the page's own field, so the list it holds is the page's list object, and
    /// changes made to that list are seen by the page.
    /// </summary>
    public static readonly AccessTools.FieldRef<MenuPageSaves, List<MenuElementSaveFile>> PageSaveFiles = AccessTools.FieldRefAccess<MenuPageSaves, List<MenuElementSaveFile>>("saveFiles");
    public static readonly AccessTools.FieldRef<MenuPageSaves, string> PageCurrentSaveFileName = AccessTools.FieldRefAccess<MenuPageSaves, string>("currentSaveFileName");
    public static readonly AccessTools.FieldRef<MenuPageSaves, float> PageSaveFileYOffset = AccessTools.FieldRefAccess<MenuPageSaves, float>("saveFileYOffset");
    public static readonly AccessTools.FieldRef<MenuElementSaveFile, string> ElemSaveFileName = AccessTools.FieldRefAccess<MenuElementSaveFile, string>("saveFileName");
    public static readonly AccessTools.FieldRef<MenuElementSaveFile, List<string>> ElemSaveFileBackups = AccessTools.FieldRefAccess<MenuElementSaveFile, List<string>>("saveFileBackups");
    public static readonly AccessTools.FieldRef<StatsManager, string> StatsSaveFileCurrent = AccessTools.FieldRefAccess<StatsManager, string>("saveFileCurrent");
    public static readonly AccessTools.FieldRef<MenuScrollBox, float> ScrollAmount = AccessTools.FieldRefAccess<MenuScrollBox, float>("scrollAmount");
    public static readonly AccessTools.FieldRef<MenuManager, MenuPageIndex> CurrentMenuPageIndex = AccessTools.FieldRefAccess<MenuManager, MenuPageIndex>("currentMenuPageIndex");
    /// <summary>
    /// These are kept private, so callers go through the null-checking wrappers below.
    /// </summary>
    private static readonly AccessTools.FieldRef<MenuPage, bool> PageIsInteractable = AccessTools.FieldRefAccess<MenuPage, bool>("pageIsInteractable");
    private static readonly AccessTools.FieldRef<MenuElementHover, bool> HoverIsHovering = AccessTools.FieldRefAccess<MenuElementHover, bool>("isHovering");
    private static readonly AccessTools.FieldRef<MenuElementHover, bool> HoverJustBecameTarget = AccessTools.FieldRefAccess<MenuElementHover, bool>("justBecameCurrentTarget");
    /// <summary>
    /// Only the overload taking a single bool is bound, because the lookup names that parameter
    /// type.
    /// </summary>
    private static readonly System.Reflection.MethodInfo RecalculateScrollHeightMethod = AccessTools.Method(typeof(MenuScrollBox), "RecalculateScrollHeight", new[] { typeof(bool) });

    /// <summary>
    /// Goes through reflection on every call and boxes the flag into a new argument array each
    /// time.
    /// </summary>
    public static void RecalculateScrollHeight(MenuScrollBox box, bool resetScroll) => RecalculateScrollHeightMethod.Invoke(box, new object[] { resetScroll });

    // A missing page or element counts as not interactable and not hovered.
    public static bool IsPageInteractable(MenuPage page) => page != null && PageIsInteractable(page);

    public static bool IsHovering(MenuElementHover hover) => hover != null && HoverIsHovering(hover);

    public static bool JustBecameCurrentTarget(MenuElementHover hover) => hover != null && HoverJustBecameTarget(hover);
}
