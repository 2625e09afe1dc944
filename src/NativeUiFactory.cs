/*
 * Builds the save manager's in-game UI from code: tinted panels, text labels and clickable chips
 * that plug into the game's menu hover and selection components, plus helpers for menu sounds.
 * Every element draws with one lazily created white sprite, and each font passed to a label gets a
 * shared dynamic fallback font attached once. SaveManagerClickGuard holds frame-stamped static
 * state that chips write during Update and other code reads in the same frame, to keep a row from
 * reacting to a click on a chip and to show hover hints. NativeMenuChip polls hover and click
 * input every frame and eases its colours toward the target for its current state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrato.RepoSaveOrganizer;

internal static class NativeUiFactory
{
    /// <summary>
    /// Appended to the GameObject name when skipScroll is set.
    /// </summary>
    public const string ScrollSkipSuffix = " [SCROLL SKIP SELF]";
    private static Sprite whiteSprite;
    /// <summary>
    /// Instance IDs of font assets already handled, so a font shared by many labels is processed
    /// once.
    /// </summary>
    private static readonly HashSet<int> PatchedFonts = new HashSet<int>();
    private static TMP_FontAsset cachedDynamicJaFallback;
    private static readonly MethodInfo MenuEffectClickMethod = AccessTools.Method(typeof(MenuManager), "MenuEffectClick");

    /// <summary>
    /// A 2x2 opaque white texture with point filtering, made once and tinted through Image.color.
    /// HideAndDontSave keeps it out of the hierarchy and from being unloaded with scenes; if it is
    /// destroyed anyway, the null check rebuilds it.
    /// </summary>
    public static Sprite GetWhiteSprite()
    {
        if (whiteSprite != null)
            return whiteSprite;

        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = "RepoSaveOrganizer_WhitePixel",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        var c = new Color32(255, 255, 255, 255);
        tex.SetPixels32(new[] { c, c, c, c });
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);

        whiteSprite = Sprite.Create(tex, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 100f);
        whiteSprite.hideFlags = HideFlags.HideAndDontSave;
        return whiteSprite;
    }

    public static void EnsureJapaneseFallback(TMP_FontAsset font)
    {
        if (font == null)
            return;

        int instanceId = font.GetInstanceID();
        // The ID is recorded before the work, so a font whose setup throws is not retried.
        if (!PatchedFonts.Add(instanceId))
            return;

        try
        {
            // One fallback asset is built once and shared by all fonts; if OS font creation
            // returns null it stays null and the next new font tries again.
            if (cachedDynamicJaFallback == null)
            {
                // Unity resolves the dynamic font from this list of OS font names, created at size
                // 28.
                string[] osFontNames = { "Yu Gothic UI Bold", "Yu Gothic UI", "Meiryo UI", "Meiryo", "MS Gothic", "Arial" };
                var dynFont = Font.CreateDynamicFontFromOSFont(osFontNames, 28); 
                if (dynFont != null)
                {
                    dynFont.hideFlags = HideFlags.HideAndDontSave;
                    cachedDynamicJaFallback = TMP_FontAsset.CreateFontAsset(dynFont);
                    if (cachedDynamicJaFallback != null)
                    {
                        cachedDynamicJaFallback.name = "RepoSaveOrganizer_DynamicCJKFallback";
                        cachedDynamicJaFallback.hideFlags = HideFlags.HideAndDontSave;
                    }
                }
            }

            if (cachedDynamicJaFallback != null)
            {
                if (font.fallbackFontAssetTable == null)
                    font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                
                // The Contains check avoids adding the shared fallback twice when the table
                // already has it.
                if (!font.fallbackFontAssetTable.Contains(cachedDynamicJaFallback))
                    font.fallbackFontAssetTable.Add(cachedDynamicJaFallback);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[SaveManager] Dynamic font fallback setup skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds a leading "#" if missing and always overrides the parsed alpha. Example: "1E90FF" with
    /// alpha 0.5 parses as "#1E90FF" with a = 0.5; blank or unparsable input gives the fixed colour
    /// (1, 0.62, 0.11).
    /// </summary>
    public static Color HexColor(string hex, float alpha = 1f)
    {
        if (!string.IsNullOrWhiteSpace(hex) &&
            ColorUtility.TryParseHtmlString(hex.StartsWith("#", StringComparison.Ordinal) ? hex : "#" + hex, out var parsed))
        {
            parsed.a = alpha;
            return parsed;
        }

        return new Color(1f, 0.62f, 0.11f, alpha);
    }

    /// <summary>
    /// All three sound helpers swallow exceptions, so a sound failure never interrupts the menu
    /// action that called them.
    /// </summary>
    public static void PlayConfirmSound()
    {
        try
        {
            MenuManager.instance?.MenuEffectClick(MenuManager.MenuClickEffectType.Confirm, null, 1f, 1f, false, true);
        }
        catch
        {
        }
    }

    public static void PlayTickSound()
    {
        try
        {
            if (MenuManager.instance != null && MenuEffectClickMethod != null)
                MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Slight, null, 1.4f, 0.5f, false, true);
        }
        catch
        {
        }
    }

    public static void PlayDenySound()
    {
        try
        {
            MenuManager.instance?.MenuEffectClick(MenuManager.MenuClickEffectType.Deny, null, 1f, 1f, false, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Anchors at the parent's centre, or at its bottom-left corner when bottomLeftAnchor is set,
    /// so anchoredPos is measured from that point. The image does not take raycasts, and the
    /// outline offset of (1, -1) draws the border.
    /// </summary>
    public static RectTransform CreatePanel(Transform parent, string name, Vector2 anchoredPos, Vector2 size, Color bgColor, Color borderColor, bool skipScroll = false, bool bottomLeftAnchor = false)
    {
        var go = new GameObject(skipScroll ? name + ScrollSkipSuffix : name,
            typeof(RectTransform), typeof(Image), typeof(Outline));
        go.layer = parent.gameObject.layer;
        var rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = bottomLeftAnchor ? Vector2.zero : new Vector2(0.5f, 0.5f);
        rt.anchorMax = bottomLeftAnchor ? Vector2.zero : new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPos;
        rt.sizeDelta = size;
        var image = go.GetComponent<Image>();
        image.sprite = GetWhiteSprite();
        image.color = bgColor;
        image.raycastTarget = false;
        var outline = go.GetComponent<Outline>();
        outline.effectColor = borderColor;
        outline.effectDistance = new Vector2(1f, -1f);
        return rt;
    }

    /// <summary>
    /// Stretches over the whole parent with a 2-unit horizontal inset; text does not wrap and
    /// overflow ends in an ellipsis. A null font leaves the TMP default in place.
    /// </summary>
    public static TextMeshProUGUI CreateLabel(Transform parent, string name, TMP_FontAsset font, string text, float fontSize, Color color, TextAlignmentOptions align = TextAlignmentOptions.Midline, bool skipScroll = false)
    {
        EnsureJapaneseFallback(font);

        var go = new GameObject(skipScroll ? name + ScrollSkipSuffix : name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.layer = parent.gameObject.layer;
        var rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(2f, 0f);
        rt.offsetMax = new Vector2(-2f, 0f);
        var tmp = go.GetComponent<TextMeshProUGUI>();
        if (font != null)
            tmp.font = font;
        tmp.text = text;
        tmp.fontSize = fontSize;
        tmp.color = color;
        tmp.alignment = align;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        tmp.richText = true;
        tmp.raycastTarget = false;
        return tmp;
    }

    /// <summary>
    /// The label inherits skipScroll; showSelectionBox sets the game's hover effect, which Update
    /// also uses to decide whether the chip plays its own hover sound. Init runs last so all
    /// components exist when colours are first applied.
    /// </summary>
    public static NativeMenuChip CreateChip(Transform parent, string name, TMP_FontAsset font, string label, Vector2 anchoredPos, Vector2 size, float fontSize, Action onClick, bool skipScroll = false, bool showSelectionBox = false)
    {
        var go = new GameObject(skipScroll ? name + ScrollSkipSuffix : name, typeof(RectTransform), typeof(Image), typeof(Outline));
        go.layer = parent.gameObject.layer;
        var rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPos;
        rt.sizeDelta = size;
        var image = go.GetComponent<Image>();
        image.sprite = GetWhiteSprite();
        image.raycastTarget = false;
        var outline = go.GetComponent<Outline>();
        outline.effectDistance = new Vector2(1f, -1f);
        var tmp = CreateLabel(rt, "Label", font, label, fontSize, Color.white, TextAlignmentOptions.Center, skipScroll);
        var sel = go.AddComponent<MenuSelectableElement>();
        var hover = go.AddComponent<MenuElementHover>();
        hover.hasHoverEffect = showSelectionBox;
        var chip = go.AddComponent<NativeMenuChip>();
        chip.Init(rt, image, outline, tmp, hover, sel, onClick);
        return chip;
    }
}

/// <summary>
/// Static state shared by all chips, stamped with Time.frameCount so it only counts in the frame it
/// was set.
/// </summary>
internal static class SaveManagerClickGuard
{
    public static int LastChipConsumeFrame = -1;
    public static int LastHoveredChipFrame = -1;
    public static string CurrentHoverHint = "";
    public static int CurrentHoverHintFrame = -1;

    public static void SetHint(string hint)
    {
        if (string.IsNullOrEmpty(hint))
            return;
        CurrentHoverHint = hint;
        CurrentHoverHintFrame = Time.frameCount;
    }

    public static string GetActiveHintOrDefault(string fallback)
    {
        // A hint lasts two frames: set at frame 100, it is returned through frame 102 and the
        // fallback from frame 103.
        if (Time.frameCount - CurrentHoverHintFrame > 2 || string.IsNullOrEmpty(CurrentHoverHint))
            return fallback;
        return CurrentHoverHint;
    }

    /// <summary>
    /// True only in the same frame a blocking chip consumed a click or was hovered.
    /// </summary>
    public static bool ShouldBlockParentRowClick()
    {
        int current = Time.frameCount;
        return LastChipConsumeFrame == current || LastHoveredChipFrame == current;
    }
}

/// <summary>
/// Reads the game's hover state each frame, fires its click handlers and blends its colours by
/// state.
/// </summary>
internal sealed class NativeMenuChip : MonoBehaviour
{
    private Action clickHandler;
    public Action RightClickHandler;
    private float clickCooldown;
    private bool wasHovering;

    public RectTransform Rect { get; private set; }
    public Image Background { get; private set; }
    public Outline Border { get; private set; }
    public TextMeshProUGUI Label { get; private set; }
    public MenuElementHover Hover { get; private set; }
    public MenuSelectableElement Selectable { get; private set; }
    public bool IsActiveState;
    public bool IsDisabled;
    public bool BlockParentRow;
    public Func<string> TooltipProvider;

    public Color NormalBg = new Color(0.09f, 0.12f, 0.18f, 0.95f);
    public Color HoverBg = new Color(0.24f, 0.34f, 0.48f, 0.99f);
    public Color ActiveBg = new Color(0.88f, 0.50f, 0.08f, 0.98f);
    public Color NormalBorder = new Color(0.38f, 0.46f, 0.58f, 0.92f);
    public Color HoverBorder = new Color(1f, 0.84f, 0.28f, 1f);
    public Color NormalText = new Color(0.92f, 0.95f, 0.99f, 1f);
    public Color HoverText = Color.white;
    public Color DisabledText = new Color(0.62f, 0.66f, 0.72f, 0.85f);

    public void Init(RectTransform rt, Image bg, Outline border, TextMeshProUGUI label, MenuElementHover hover, MenuSelectableElement selectable, Action onClick)
    {
        Rect = rt;
        Background = bg;
        Border = border;
        Label = label;
        Hover = hover;
        Selectable = selectable;
        clickHandler = onClick;
        ApplyVisuals(false, true);
    }

    public void SetText(string text)
    {
        if (Label != null && Label.text != text)
            Label.text = text;
    }

    public void SetTheme(Color normalBg, Color activeBg, Color borderColor, Color textColor)
    {
        NormalBg = normalBg;
        ActiveBg = activeBg;
        NormalBorder = borderColor;
        NormalText = textColor;
        // Reapplies instantly so the new theme shows without blending.
        ApplyVisuals(NativeSavesAccess.IsHovering(Hover), true);
    }

    private void Update()
    {
        // Counts down in unscaled time, so the cooldown also runs while the time scale is zero.
        if (clickCooldown > 0f)
            clickCooldown -= Time.unscaledDeltaTime;

        bool hovering = !IsDisabled && NativeSavesAccess.IsHovering(Hover);
        if (hovering && BlockParentRow)
        {
            SaveManagerClickGuard.LastHoveredChipFrame = Time.frameCount;
        }

        // Uses raw hover rather than the IsDisabled-filtered value, so disabled chips still
        // publish tooltips.
        if (Hover != null && NativeSavesAccess.IsHovering(Hover) && TooltipProvider != null)
        {
            SaveManagerClickGuard.SetHint(TooltipProvider());
        }

        // Plays a hover sound on entering hover only when the game's own hover effect is turned
        // off for this chip.
        if (hovering && !wasHovering && !Hover.hasHoverEffect)
        {
            try
            {
                MenuManager.instance?.MenuEffectHover(SemiFunc.MenuGetPitchFromYPos(Rect), -1f);
            }
            catch
            {
            }
        }
        wasHovering = hovering;

        ApplyVisuals(hovering, false);

        // No click is taken when not hovering, during cooldown, or in the frame the chip becomes
        // the current target, so a click in that frame is not acted on.
        if (!hovering || Hover == null || NativeSavesAccess.JustBecameCurrentTarget(Hover) || clickCooldown > 0f)
            return;

        if (SemiFunc.InputUIClick())
        {
            // Left click wins over right click; either starts a 0.16 s cooldown that blocks
            // repeats.
            clickCooldown = 0.16f;
            if (BlockParentRow) SaveManagerClickGuard.LastChipConsumeFrame = Time.frameCount;
            clickHandler?.Invoke();
        }
        else if (RightClickHandler != null && Input.GetMouseButtonDown(1))
        {
            clickCooldown = 0.16f;
            if (BlockParentRow) SaveManagerClickGuard.LastChipConsumeFrame = Time.frameCount;
            RightClickHandler();
        }
    }

    /// <summary>
    /// Chooses colours in priority order disabled, then hover, then active, then normal.
    /// Non-instant updates blend by unscaled delta times 16: at 60 fps the factor is about 0.27 per
    /// frame, and frames of 0.0625 s or more snap fully.
    /// </summary>
    private void ApplyVisuals(bool hovering, bool instant)
    {
        if (Background == null || Border == null || Label == null)
            return;

        Color bg = IsDisabled ? new Color(0.06f, 0.07f, 0.09f, 0.65f) : (hovering ? HoverBg : (IsActiveState ? ActiveBg : NormalBg));
        Color border = IsDisabled ? new Color(0.20f, 0.22f, 0.25f, 0.50f) : (hovering ? HoverBorder : (IsActiveState ? new Color(1f, 0.88f, 0.45f, 0.95f) : NormalBorder));
        Color text = IsDisabled ? DisabledText : ((hovering || IsActiveState) ? HoverText : NormalText);

        if (instant)
        {
            Background.color = bg;
            Border.effectColor = border;
            Label.color = text;
            return;
        }

        float dt = Mathf.Clamp01(Time.unscaledDeltaTime * 16f);
        Background.color = Color.Lerp(Background.color, bg, dt);
        Border.effectColor = Color.Lerp(Border.effectColor, border, dt);
        Label.color = Color.Lerp(Label.color, text, dt);
    }
}
