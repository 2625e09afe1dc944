// Stand-in for the game's executable with BepInEx in it: loads the plug-in as BepInEx does, starts the
// game's managers, opens the SAVES page and turns a player's commands into frames of input, printing the
// screen as text. It knows only the engine, BepInEx and the game, never the plug-in's classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using TMPro;
using UnityEngine;

namespace Host
{
    public sealed class CommandRunner
    {
        private const string ScrollSkipSuffix = " [SCROLL SKIP SELF]";
        private const int FramesPerCommand = 12;
        private static bool pluginsLoaded;

        /// <summary>
        /// GAME_DIR holds saves/ and BepInEx/config/, made when missing. Plug-ins load once a process,
        /// as BepInEx loads them once a game start.
        /// </summary>
        public CommandRunner(string gameDir, string locale = "en")
        {
            string root = Path.GetFullPath(gameDir);
            Directory.CreateDirectory(Path.Combine(root, "saves"));
            // In BepInEx, ConfigPath has no public setter and is derived from BepInEx's install
            // folder; this stub host assigns it directly under GAME_DIR.
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // Unity's persistentDataPath is read-only and chosen by the platform; here the host
            // points it at GAME_DIR, so saves/ sits directly under that folder.
            Application.persistentDataPath = root;
            SemiFunc.localeCode = locale;
            if (!pluginsLoaded)
            {
                pluginsLoaded = true;
                LoadPlugins();
            }
            if (StatsManager.instance == null)
                new GameObject("StatsManager").AddComponent<StatsManager>();
            if (MenuManager.instance == null)
                new GameObject("MenuManager", typeof(RectTransform)).AddComponent<MenuManager>();
            Reopen();
        }

        private static void LoadPlugins()
        {
            var manager = new GameObject("BepInEx_Manager");
            // BepInEx searches its BepInEx/plugins folder and that folder's subfolders; this stub
            // scans only the dlls next to the running program.
            foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(dll).GetTypes();
                }
                catch (Exception)
                {
                    continue;
                }
                // Unlike BepInEx, plug-ins are not ordered by their declared dependencies, and a
                // GUID found twice is not skipped; each matching type becomes one component on the
                // manager object.
                foreach (var type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                    manager.AddComponent(type);
            }
        }

        private static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                UnityEngine.EngineLoop.RunFrame();
                Input.SetFrameInput(Array.Empty<KeyCode>(), Array.Empty<KeyCode>(), -1);
            }
        }

        private void Reopen()
        {
            MenuManager.instance.PageOpen(MenuPageIndex.Saves);
            RunFrames(FramesPerCommand);
        }

        private static MenuPageSaves Page => MenuManager.instance.currentPage.GetComponent<MenuPageSaves>();

        /// <summary>Runs one command line and returns what it prints.</summary>
        public string Run(string line)
        {
            string trimmed = line.Trim();
            int space = trimmed.IndexOf(' ');
            string command = space < 0 ? trimmed : trimmed.Substring(0, space);
            string argument = space < 0 ? "" : trimmed.Substring(space + 1).Trim();
            string output = "";
            switch (command)
            {
                case "":
                    return "";
                case "show":
                    output = Show();
                    break;
                case "click":
                case "shift-click":
                case "rclick":
                case "hover":
                    return Point(command, argument);
                case "key":
                    return PressKeys(argument);
                case "type":
                case "yes":
                case "no":
                    // The typed text is the rest of the line after "type ", spaces kept.
                    string rest = line.TrimStart();
                    output = Answer(command, rest.Length > command.Length ? rest.Substring(command.Length + 1) : "");
                    break;
                case "new-game":
                    Page.OnNewGame();
                    if (MenuManager.instance.openPopUp == null)
                    {
                        Reopen();
                        return "";
                    }
                    break;
                case "delete-game":
                    Page.OnDeleteGame();
                    break;
                case "restore-save":
                    Page.OnRestoreSave();
                    break;
                case "play":
                    output = Play(argument);
                    break;
                case "reopen":
                    Reopen();
                    return "";
                default:
                    return $"unknown command: {command}\n";
            }
            RunFrames(FramesPerCommand);
            return output;
        }

        private string Play(string folder)
        {
            if (!File.Exists(Path.Combine(Application.persistentDataPath, "saves", folder, folder + ".es3")))
                return $"no such save: {folder}\n";
            var stats = StatsManager.instance;
            stats.LoadGame(folder);
            stats.runStats["level"] += 1;
            stats.runStats["currency"] += 15;
            stats.runStats["totalHaul"] += 40;
            stats.timePlayed += 600f;
            stats.SaveGame(folder);
            Reopen();
            return "";
        }

        private string Answer(string command, string typed)
        {
            var popUp = MenuManager.instance.openPopUp;
            if (popUp == null)
                return "no pop-up open\n";
            if (command == "type" && !popUp.HasInput)
                return "the pop-up takes no text\n";
            if (command != "type" && popUp.HasInput)
                return "the pop-up takes text: use type\n";
            int button = command == "no" ? 1 : 0;
            if (button >= popUp.Buttons.Count)
                return "the pop-up has no second option\n";
            return MenuManager.instance.PopUpAnswer(button, command == "type" ? typed : null) ? "" : "the pop-up stays open\n";
        }

        private string PressKeys(string keys)
        {
            var held = new List<KeyCode>();
            var down = new List<KeyCode>();
            foreach (string part in keys.ToLowerInvariant().Split('+', StringSplitOptions.RemoveEmptyEntries))
            {
                switch (part)
                {
                    case "ctrl": held.Add(KeyCode.LeftControl); break;
                    case "shift": held.Add(KeyCode.LeftShift); break;
                    case "back": down.Add(KeyCode.Escape); break;
                    case "a": down.Add(KeyCode.A); break;
                    case "d": down.Add(KeyCode.D); break;
                    case "f": down.Add(KeyCode.F); break;
                    case "n": down.Add(KeyCode.N); break;
                    case "f2": down.Add(KeyCode.F2); break;
                    case "delete": down.Add(KeyCode.Delete); break;
                    default: return $"unknown key: {part}\n";
                }
            }
            Input.SetFrameInput(held, down, -1);
            RunFrames(FramesPerCommand);
            return "";
        }

        /// <summary>Pointer onto the target for a frame, then the click (if any) in the next; the pointer leaves at the end.</summary>
        private string Point(string command, string target)
        {
            var go = FindTarget(target);
            if (go == null)
                return $"no such target: {target}\n";
            Input.pointerTarget = go;
            RunFrames(1);
            if (command != "hover")
            {
                var held = command == "shift-click" ? new[] { KeyCode.LeftShift } : Array.Empty<KeyCode>();
                Input.SetFrameInput(held, Array.Empty<KeyCode>(), command == "rclick" ? 1 : 0);
            }
            RunFrames(FramesPerCommand - 1);
            Input.pointerTarget = null;
            return "";
        }

        private static string CleanName(GameObject go) => go.name.EndsWith(ScrollSkipSuffix, StringComparison.Ordinal) ? go.name.Substring(0, go.name.Length - ScrollSkipSuffix.Length) : go.name;

        private static string SaveName(GameObject go) => go.GetComponent<MenuElementSaveFile>()?.SaveFileName;

        /// <summary>An active object by name, a save's row by its folder, or FOLDER/NAME inside that row.</summary>
        private static GameObject FindTarget(string target)
        {
            var active = Descendants(MenuManager.instance.transform).Where(t => t.gameObject.activeInHierarchy).Select(t => t.gameObject).ToList();
            var row = active.FirstOrDefault(go => SaveName(go) == target);
            if (row != null)
                return row;
            int slash = target.LastIndexOf('/');
            if (slash > 0)
            {
                row = active.FirstOrDefault(go => SaveName(go) == target.Substring(0, slash));
                return row == null ? null : Descendants(row.transform).Select(t => t.gameObject).FirstOrDefault(go => go.activeInHierarchy && CleanName(go) == target.Substring(slash + 1));
            }
            return active.FirstOrDefault(go => CleanName(go) == target);
        }

        private static IEnumerable<Transform> Descendants(Transform root)
        {
            foreach (Transform child in root)
            {
                yield return child;
                foreach (var grandChild in Descendants(child))
                    yield return grandChild;
            }
        }

        private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

        /// <summary>
        /// Every active object that shows text, in reading order, two spaces of indent a level; a text
        /// leaf is shown on its parent's line, a save row as "Save FOLDER"; then the open pop-up.
        /// </summary>
        private static string Show()
        {
            var sb = new StringBuilder();
            Print(MenuManager.instance.transform, 0, sb);
            var popUp = MenuManager.instance.openPopUp;
            if (popUp != null)
            {
                sb.AppendLine("PopUp: " + Plain(popUp.Header));
                sb.AppendLine("  " + Plain(popUp.Body).Replace("\n", "\n  "));
                if (popUp.HasInput)
                    sb.AppendLine("  Input: " + popUp.InputText);
                sb.AppendLine("  Buttons: " + string.Join(" ", popUp.Buttons.Select(b => "[" + b + "]")));
            }
            return sb.ToString();
        }

        private static bool IsTextLeaf(Transform t) => t.childCount == 0 && t.GetComponent<TextMeshProUGUI>() != null;

        private static void Print(Transform node, int depth, StringBuilder sb)
        {
            if (!node.gameObject.activeSelf)
                return;
            string folder = SaveName(node.gameObject);
            string text = node.GetComponent<TextMeshProUGUI>()?.text ?? "";
            // A chip's or a panel's single label is shown on its line; a row's texts on lines of their own.
            var folded = node.Cast<Transform>().Where(c => c.gameObject.activeSelf && IsTextLeaf(c)).ToList();
            if (folder != null || node.GetComponent<TextMeshProUGUI>() != null || folded.Count != 1)
                folded.Clear();
            else
                text = folded[0].GetComponent<TextMeshProUGUI>().text;

            var inner = new StringBuilder();
            foreach (var child in node.Cast<Transform>().Except(folded).OrderByDescending(ScreenY).ThenBy(ScreenX))
                Print(child, depth + 1, inner);
            string line = folder != null ? "Save " + folder
                : text.Length > 0 ? CleanName(node.gameObject) + ": " + Plain(text).Replace("\n", "\n" + new string(' ', depth * 2 + 2))
                : node.GetComponent<MenuElementHover>() != null || inner.Length > 0 ? CleanName(node.gameObject) : null;
            if (line == null)
                return;
            sb.Append(' ', depth * 2).AppendLine(line);
            sb.Append(inner);
        }

        // Positions in the parent's frame, from the anchors' place in the parent and the anchored position.
        private static float ScreenY(Transform t) => Offset(t, r => r.y) + t.localPosition.y;
        private static float ScreenX(Transform t) => Offset(t, r => r.x) + t.localPosition.x;

        private static float Offset(Transform t, Func<Vector2, float> axis)
        {
            if (!(t is RectTransform rect) || !(t.parent is RectTransform parent))
                return 0f;
            var mid = new Vector2((rect.anchorMin.x + rect.anchorMax.x) / 2f, (rect.anchorMin.y + rect.anchorMax.y) / 2f);
            return (axis(mid) - axis(parent.pivot)) * axis(parent.rect.size);
        }
    }
}
