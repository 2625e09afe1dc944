using System;
using System.Collections.Generic;

namespace Lorrato.RepoSaveOrganizer.Core
{
    // The set of checked save rows. Folder names ignore case.
    public class SaveSelectionModel
    {
        // The list keeps the order in which saves were checked; the set answers lookups.
        private readonly List<string> checkedOrder = new List<string>();
        private readonly HashSet<string> checkedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The row clicked last, where a Shift-click range starts.
        private string anchorFolder;

        public int Count => checkedSet.Count;

        // A snapshot in check order, so callers may change the selection while enumerating it.
        public IReadOnlyList<string> CheckedSaves => checkedOrder.ToArray();

        public bool IsChecked(string folderName)
        {
            return checkedSet.Contains(folderName);
        }

        // Without Shift, or when the previous anchor is no longer in the visible list, only this
        // row is flipped. With Shift, every visible row from the anchor to this row (inclusive)
        // is checked. Either way this row becomes the new anchor.
        public void Toggle(string folderName, bool shiftHeld, List<string> visibleList)
        {
            if (shiftHeld && anchorFolder != null)
            {
                int from = IndexOfIgnoreCase(visibleList, anchorFolder);
                int to = IndexOfIgnoreCase(visibleList, folderName);
                if (from >= 0 && to >= 0)
                {
                    int start = Math.Min(from, to);
                    int end = Math.Max(from, to);
                    for (int i = start; i <= end; i++)
                    {
                        Add(visibleList[i]);
                    }
                    anchorFolder = folderName;
                    return;
                }
            }

            if (checkedSet.Contains(folderName))
            {
                Remove(folderName);
            }
            else
            {
                Add(folderName);
            }
            anchorFolder = folderName;
        }

        public void SelectAllVisible(List<string> visibleList)
        {
            foreach (string folderName in visibleList)
            {
                Add(folderName);
            }
        }

        // Checked saves outside the visible list stay checked.
        public void UncheckVisible(List<string> visibleList)
        {
            foreach (string folderName in visibleList)
            {
                Remove(folderName);
            }
        }

        // False for an empty list, so "select all" is offered there rather than "uncheck all".
        public bool AreAllVisibleChecked(List<string> visibleList)
        {
            if (visibleList.Count == 0)
            {
                return false;
            }
            foreach (string folderName in visibleList)
            {
                if (!IsChecked(folderName))
                {
                    return false;
                }
            }
            return true;
        }

        // Drops checked saves (and the anchor) whose folder is not in the existing set.
        public void PruneMissing(HashSet<string> existing)
        {
            foreach (string folderName in checkedOrder.ToArray())
            {
                if (!existing.Contains(folderName))
                {
                    Remove(folderName);
                }
            }
            if (anchorFolder != null && !existing.Contains(anchorFolder))
            {
                anchorFolder = null;
            }
        }

        public void Remove(string folderName)
        {
            if (!checkedSet.Remove(folderName))
            {
                return;
            }
            int index = IndexOfIgnoreCase(checkedOrder, folderName);
            if (index >= 0)
            {
                checkedOrder.RemoveAt(index);
            }
        }

        public void Clear()
        {
            checkedOrder.Clear();
            checkedSet.Clear();
            anchorFolder = null;
        }

        private void Add(string folderName)
        {
            if (checkedSet.Add(folderName))
            {
                checkedOrder.Add(folderName);
            }
        }

        private static int IndexOfIgnoreCase(List<string> list, string folderName)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], folderName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
