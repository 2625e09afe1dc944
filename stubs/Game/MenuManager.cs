// Stand-in for the game's menu system: the menu manager with its pages and pop-ups, menu elements, hover
// state and the game's helper functions. Sounds are not played; what a player sees and does is kept.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;

public enum MenuPageIndex { Saves }

public enum InputKey { Back }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    public enum MenuClickEffectType { Confirm, Deny, Slight }

    /// <summary>An open pop-up as a player sees it: header, body, input field, buttons and their actions.</summary>
    public class PopUp
    {
        public string Header = "";
        public string Body = "";
        public bool HasInput;
        public string InputText = "";
        public int MaxLength;
        public bool AllowEmpty;
        public UnityAction<string> OnConfirmText;
        public List<string> Buttons = new List<string>();
        public List<UnityEvent> ButtonEvents = new List<UnityEvent>();
    }

    private MenuPageIndex currentMenuPageIndex;
    private MenuPage currentMenuPage;

    public PopUp openPopUp { get; private set; }
    public MenuPage currentPage => currentMenuPage;

    private void Awake()
    {
        instance = this;
        var rect = (RectTransform)transform;
        rect.sizeDelta = new Vector2(720f, 405f);
    }

    /// <summary>Closes the page that is open and opens a new one.</summary>
    public void PageOpen(MenuPageIndex index)
    {
        PageCloseAllAddedOnTop();
        if (currentMenuPage != null)
            Destroy(currentMenuPage.gameObject);
        currentMenuPageIndex = index;
        currentMenuPage = MenuPageSaves.Build(transform);
    }

    public void MenuEffectClick(MenuClickEffectType effectType, MenuPage parentPage = null, float pitch = -1f, float volume = -1f, bool soundOnly = false, bool alwaysPlay = false)
    {
    }

    public void MenuEffectHover(float pitch = -1f, float volume = -1f)
    {
    }

    private void OpenPopUp(PopUp popUp)
    {
        PageCloseAllAddedOnTop();
        openPopUp = popUp;
        if (currentMenuPage != null)
            currentMenuPage.SetInteractable(false);
    }

    public void PageCloseAllAddedOnTop()
    {
        openPopUp = null;
        if (currentMenuPage != null)
            currentMenuPage.SetInteractable(true);
    }

    public void PagePopUp(string headerText, Color headerColor, string bodyText, string buttonText, bool richText)
    {
        var popUp = new PopUp { Header = headerText, Body = bodyText };
        popUp.Buttons.Add(buttonText);
        popUp.ButtonEvents.Add(new UnityEvent());
        OpenPopUp(popUp);
    }

    public void PagePopUpTwoOptions(MenuButtonPopUp menuButtonPopUp, string popUpHeader, Sprite headerIcon, Color popUpHeaderColor, string popUpText, Sprite textIcon, string option1Text, Sprite option1Icon, string option2Text, Sprite option2Icon, bool richText)
    {
        var popUp = new PopUp { Header = popUpHeader, Body = popUpText };
        popUp.Buttons.Add(option1Text);
        popUp.Buttons.Add(option2Text);
        popUp.ButtonEvents.Add(menuButtonPopUp.option1Event);
        popUp.ButtonEvents.Add(menuButtonPopUp.option2Event);
        OpenPopUp(popUp);
    }

    public void PagePopUpTextInput(string popUpHeader, Sprite headerIcon, Color popUpHeaderColor, string popUpText, Sprite textIcon, string defaultText, string buttonText, Sprite buttonIcon, bool richText, int maxLength, bool allowEmpty, UnityAction<string> onConfirm, UnityAction onCancel)
    {
        var popUp = new PopUp { Header = popUpHeader, Body = popUpText, HasInput = true, InputText = defaultText ?? "", MaxLength = maxLength, AllowEmpty = allowEmpty, OnConfirmText = onConfirm };
        popUp.Buttons.Add(buttonText);
        popUp.ButtonEvents.Add(null);
        OpenPopUp(popUp);
    }

    /// <summary>
    /// A player's answer: the text typed into the field (cut to its length; an empty one is refused
    /// where the pop-up takes none), or the button pressed. False when the pop-up stays open.
    /// </summary>
    public bool PopUpAnswer(int button, string typedText = null)
    {
        var popUp = openPopUp;
        if (popUp == null || button < 0 || button >= popUp.Buttons.Count)
            return false;
        if (popUp.HasInput)
        {
            string text = typedText ?? popUp.InputText;
            if (popUp.MaxLength > 0 && text.Length > popUp.MaxLength)
                text = text.Substring(0, popUp.MaxLength);
            if (string.IsNullOrWhiteSpace(text) && !popUp.AllowEmpty)
                return false;
            PageCloseAllAddedOnTop();
            popUp.OnConfirmText?.Invoke(text);
            return true;
        }
        PageCloseAllAddedOnTop();
        popUp.ButtonEvents[button]?.Invoke();
        return true;
    }
}

public class MenuPage : MonoBehaviour
{
    private bool pageIsInteractable = true;

    public void SetInteractable(bool interactable) => pageIsInteractable = interactable;
}

public class MenuButtonPopUp : MonoBehaviour
{
    public UnityEvent option1Event = new UnityEvent();
    public UnityEvent option2Event = new UnityEvent();
}

public class MenuScrollBox : MonoBehaviour
{
    public RectTransform scroller;
    private float scrollAmount;
    private float scrollHeight;

    /// <summary>The height the rows take below the top of the box; the scroll amount stays inside it.</summary>
    private void RecalculateScrollHeight(bool resetScroll)
    {
        float lowest = 0f;
        foreach (Transform child in scroller)
        {
            if (child.gameObject.activeSelf && child.GetComponent<MenuElementSaveFile>() != null)
                lowest = Math.Min(lowest, child.localPosition.y);
        }
        scrollHeight = -lowest;
        scrollAmount = resetScroll ? 0f : Math.Clamp(scrollAmount, 0f, scrollHeight);
    }
}

public class MenuSelectableElement : MonoBehaviour
{
}

public class MenuElementAnimations : MonoBehaviour
{
    public void UIAniNewInitialPosition(Vector2 position) { }
}

/// <summary>
/// Hover worked out before each frame's updates from the host's pointer: the pointed object and its
/// parents are hovered while no pop-up covers them; "just became the target" holds in the first frame.
/// </summary>
public class MenuElementHover : MonoBehaviour
{
    private static readonly List<MenuElementHover> All = new List<MenuElementHover>();

    public bool hasHoverEffect = true;
    private bool isHovering;
    private bool justBecameCurrentTarget;

    internal bool Hovered => isHovering;

    static MenuElementHover() => EngineLoop.BeforeUpdate += UpdateHoverStates;

    private void Awake() => All.Add(this);

    private void OnDestroy() => All.Remove(this);

    private static void UpdateHoverStates()
    {
        foreach (var hover in All)
        {
            bool now = hover.IsUnderPointer();
            hover.justBecameCurrentTarget = now && !hover.isHovering;
            hover.isHovering = now;
        }
    }

    private bool IsUnderPointer()
    {
        if (MenuManager.instance != null && MenuManager.instance.openPopUp != null)
            return false;
        for (var t = Input.pointerTarget != null ? Input.pointerTarget.transform : null; t != null; t = t.parent)
        {
            if (t == transform)
                return gameObject.activeInHierarchy;
        }
        return false;
    }
}

public static class SemiFunc
{
    /// <summary>Set by the host from its --locale option.</summary>
    public static string localeCode = "en";

    public static string LocaleGetCode() => localeCode;

    public static bool InputUIClick() => Input.GetMouseButtonDown(0);

    public static bool InputDown(InputKey key) => Input.GetKeyDown(KeyCode.Escape);

    public static float MenuGetPitchFromYPos(RectTransform rect) => 1f + rect.localPosition.y / 1000f;

    public static void DeleteFileSafe(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    public static void SaveFileDelete(string saveFileName)
    {
        string folder = Path.Combine(Application.persistentDataPath, "saves", saveFileName);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }
}
