// Stand-in for the game's SAVES menu page and its save rows, built in code: headers, a scroller of rows
// made from a row prefab, an info panel, a scroll box and a New Game button. Only what the plug-in and
// the host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MenuPageSaves : MonoBehaviour
{
    public TextMeshProUGUI gameModeHeader;
    public TextMeshProUGUI saveFileHeader;
    public GameObject saveFilePrefab;
    public Transform Scroller;
    public Transform saveFilePosition;
    public RectTransform saveFileInfo;
    public MenuScrollBox menuScrollBox;
    public int maxSaveFiles;

    private MenuPage menuPage;
    private TextMeshProUGUI saveInfoHeader;
    private TextMeshProUGUI saveInfoBody;
    private List<MenuElementSaveFile> saveFiles = new List<MenuElementSaveFile>();
    private string currentSaveFileName = "";
    private List<string> currentSaveFileBackups = new List<string>();
    private float saveFileYOffset;

    private static string SavesRoot => Path.Combine(Application.persistentDataPath, "saves");

    private MenuElementSaveFile RowOf(string saveFileName) => saveFiles.FirstOrDefault(r => r != null && r.SaveFileName == saveFileName);

    internal static MenuPage Build(Transform canvas)
    {
        var font = TMP_FontAsset.CreateFontAsset(Font.CreateDynamicFontFromOSFont(new[] { "GameFont" }, 28));
        var go = new GameObject("MenuPageSaves", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(canvas, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        rect.pivot = Vector2.zero;

        var page = go.AddComponent<MenuPage>();
        var saves = go.AddComponent<MenuPageSaves>();
        saves.menuPage = page;
        saves.gameModeHeader = Text(rect, "GameModeHeader", font, "SINGLEPLAYER", new Vector2(190f, 388f), new Vector2(300f, 20f));
        saves.saveFileHeader = Text(rect, "SaveFileHeader", font, "SAVES", new Vector2(190f, 366f), new Vector2(300f, 20f));

        var scroller = Child(rect, "Scroller", new Vector2(190f, 200f), new Vector2(320f, 300f));
        saves.Scroller = scroller;
        saves.menuScrollBox = scroller.gameObject.AddComponent<MenuScrollBox>();
        saves.menuScrollBox.scroller = scroller;
        saves.saveFilePosition = new GameObject("SaveFilePosition").transform;
        saves.saveFilePosition.SetParent(scroller, false);
        saves.saveFilePosition.localPosition = new Vector3(0f, 128f, 0f);

        saves.saveFileInfo = Child(rect, "SaveFileInfo", new Vector2(540f, 200f), new Vector2(300f, 200f));
        saves.saveInfoHeader = Text(saves.saveFileInfo, "InfoHeader", font, "", new Vector2(0f, 80f), new Vector2(280f, 24f));
        saves.saveInfoBody = Text(saves.saveFileInfo, "InfoBody", font, "", new Vector2(0f, 20f), new Vector2(280f, 80f));
        Text(rect, "NewGameButton", font, "NEW GAME", new Vector2(190f, 30f), new Vector2(160f, 24f));
        saves.GoBackToDefaultInfo();

        // The row prefab is kept out of the page, as an asset is.
        var prefab = new GameObject("SaveFile", typeof(RectTransform), typeof(MenuElementSaveFile), typeof(MenuElementHover), typeof(MenuSelectableElement), typeof(MenuElementAnimations));
        ((RectTransform)prefab.transform).sizeDelta = new Vector2(310f, 40f);
        var row = prefab.GetComponent<MenuElementSaveFile>();
        row.saveFileHeader = Text(prefab.transform, "Header", font, "", new Vector2(-45f, 9f), new Vector2(220f, 18f));
        row.saveFileHeaderLevel = Text(prefab.transform, "Level", font, "", new Vector2(-45f, -9f), new Vector2(220f, 18f));
        row.saveFileHeaderDate = Text(prefab.transform, "Date", font, "", new Vector2(100f, 9f), new Vector2(100f, 18f));
        row.saveFileInfoRow1 = Text(prefab.transform, "Info", font, "", new Vector2(100f, -9f), new Vector2(100f, 18f));
        saves.saveFilePrefab = prefab;
        return page;
    }

    private static RectTransform Child(Transform parent, string name, Vector2 position, Vector2 size)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        if (parent is RectTransform p && p.pivot.x == 0f)
            rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static TextMeshProUGUI Text(Transform parent, string name, TMP_FontAsset font, string text, Vector2 position, Vector2 size)
    {
        var tmp = Child(parent, name, position, size).gameObject.AddComponent<TextMeshProUGUI>();
        tmp.font = font;
        tmp.text = text;
        return tmp;
    }

    private void OnDestroy() => Destroy(saveFilePrefab);

    /// <summary>Lists the saves on disk, newest name first, as rows below the scroller's start position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        var names = Directory.Exists(SavesRoot)
            ? Directory.GetDirectories(SavesRoot).Select(Path.GetFileName).OrderByDescending(n => n, StringComparer.Ordinal)
            : Enumerable.Empty<string>();
        foreach (string name in names)
        {
            var go = Instantiate(saveFilePrefab, Scroller);
            if (saveFileYOffset <= 1f)
                saveFileYOffset = ((RectTransform)go.transform).rect.height + 2f;
            go.transform.localPosition = saveFilePosition.localPosition + new Vector3(0f, -saveFileYOffset * saveFiles.Count, 0f);
            var row = go.GetComponent<MenuElementSaveFile>();
            row.SetSave(name, StatsManager.instance.SaveFileGetBackups(name, SavesRoot));
            UpdateSaveDetails(row, name);
            saveFiles.Add(row);
        }
        UpdateNewGameNavigation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateNewGameNavigation()
    {
    }

    /// <summary>Fills a row from its save file: team name, level, date and time played.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSaveDetails(MenuElementSaveFile _menuSaveFile, string _saveFileName)
    {
        string file = Path.Combine(SavesRoot, _saveFileName, _saveFileName + ".es3");
        if (!File.Exists(file))
            return;
        var info = ReadSave(file);
        _menuSaveFile.saveFileHeader.text = info.team;
        _menuSaveFile.saveFileHeaderLevel.text = "LEVEL " + (info.level + 1);
        _menuSaveFile.saveFileHeaderDate.text = info.date;
        _menuSaveFile.saveFileInfoRow1.text = TimeSpan.FromSeconds(info.time).ToString(@"hh\:mm\:ss");
    }

    private static (string team, int level, string date, float time, int currency, int haul) ReadSave(string file)
    {
        var settings = StatsManager.instance.SettingsFor(file);
        var stats = ES3.Load("dictionaryOfDictionaries", file, new Dictionary<string, Dictionary<string, int>>(), settings);
        var run = stats.TryGetValue("runStats", out var r) ? r : new Dictionary<string, int>();
        return (ES3.Load("teamName", file, "R.E.P.O.", settings), run.GetValueOrDefault("level"), ES3.Load("dateAndTime", file, "", settings),
            ES3.Load("timePlayed", file, 0f, settings), run.GetValueOrDefault("currency"), run.GetValueOrDefault("totalHaul"));
    }

    /// <summary>The selected save's row is read again and the info panel shows it; delete and restore act on it.</summary>
    public void SaveFileSelected(string saveFileName, List<string> backups)
    {
        currentSaveFileName = saveFileName;
        currentSaveFileBackups = backups ?? new List<string>();
        var row = RowOf(saveFileName);
        if (row != null)
            UpdateSaveDetails(row, saveFileName);
        string file = Path.Combine(SavesRoot, saveFileName, saveFileName + ".es3");
        if (!File.Exists(file))
        {
            saveInfoHeader.text = saveFileName;
            saveInfoBody.text = "No save file. Backups: " + currentSaveFileBackups.Count;
            return;
        }
        var info = ReadSave(file);
        saveInfoHeader.text = info.team;
        saveInfoBody.text = $"Level {info.level + 1} • ${info.currency}K • Haul ${info.haul}K • {TimeSpan.FromSeconds(info.time):hh\\:mm\\:ss} • Backups: {currentSaveFileBackups.Count}";
    }

    public void GoBackToDefaultInfo()
    {
        saveInfoHeader.text = "SAVE FILE";
        saveInfoBody.text = "Select a save file";
    }

    /// <summary>Refused with a notice while the save cap is reached; otherwise a new run is created and saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewGame()
    {
        int saveCount = Directory.Exists(SavesRoot) ? Directory.GetDirectories(SavesRoot).Length : 0;
        if (maxSaveFiles > 0 && saveCount >= maxSaveFiles)
        {
            MenuManager.instance.PagePopUp("Save Limit", Color.white, $"You can have at most {maxSaveFiles} saves.", "OK", false);
            return;
        }
        StatsManager.instance.SaveFileCreate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeleteGame()
    {
        if (string.IsNullOrEmpty(currentSaveFileName))
            return;
        SemiFunc.SaveFileDelete(currentSaveFileName);
        var row = RowOf(currentSaveFileName);
        if (row != null)
        {
            saveFiles.Remove(row);
            Destroy(row.gameObject);
        }
        currentSaveFileName = "";
        GoBackToDefaultInfo();
    }

    /// <summary>The newest backup becomes the primary save file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRestoreSave()
    {
        if (string.IsNullOrEmpty(currentSaveFileName) || currentSaveFileBackups.Count == 0)
            return;
        string folder = Path.Combine(SavesRoot, currentSaveFileName);
        File.Copy(Path.Combine(folder, currentSaveFileBackups[0] + ".es3"), Path.Combine(folder, currentSaveFileName + ".es3"), true);
        SemiFunc.DeleteFileSafe(Path.Combine(folder, currentSaveFileBackups[0] + ".es3"));
        var backups = StatsManager.instance.SaveFileGetBackups(currentSaveFileName, SavesRoot);
        RowOf(currentSaveFileName)?.SetSave(currentSaveFileName, backups);
        SaveFileSelected(currentSaveFileName, backups);
    }
}

public class MenuElementSaveFile : MonoBehaviour
{
    public TextMeshProUGUI saveFileHeader;
    public TextMeshProUGUI saveFileHeaderLevel;
    public TextMeshProUGUI saveFileHeaderDate;
    public TextMeshProUGUI saveFileInfoRow1;
    private string saveFileName;
    private List<string> saveFileBackups;

    internal string SaveFileName => saveFileName;

    internal void SetSave(string name, List<string> backups)
    {
        saveFileName = name;
        saveFileBackups = backups;
    }

    /// <summary>A click while hovered selects this save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var hover = GetComponent<MenuElementHover>();
        if (hover == null || !SemiFunc.InputUIClick() || !hover.Hovered)
            return;
        for (Transform t = transform.parent; t != null; t = t.parent)
        {
            var page = t.GetComponent<MenuPageSaves>();
            if (page != null)
            {
                page.SaveFileSelected(saveFileName, saveFileBackups);
                return;
            }
        }
    }
}
