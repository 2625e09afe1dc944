/*
 * Validates save-folder names, resolves them safely under a saves root, picks timestamped folder
 * names that don't collide, and duplicates a save folder into a new one. The methods are all
 * static and keep no state. DuplicateSaveDirectory chains the others: it resolves the source,
 * generates a fresh name, resolves the destination, and copies the tree recursively. During the
 * copy, any file or subfolder whose name starts with the source folder name is renamed to start
 * with the new name. It then touches the copied primary .es3 file and hands it to an optional
 * callback.
 */
using System;
using System.Globalization;
using System.IO;

namespace Lorrato.RepoSaveOrganizer.Core
{
    // Pure path/prefix helpers for save folders. No Unity or game types.
    public static class SaveFolderOperations
    {
        // A folder name must be a plain directory-name component: no traversal
        // sequences, no path separators, drive markers, or invalid file-name
        // characters.
        public static bool IsSafeSaveFolderName(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return false;
            }
            if (folderName == "." || folderName == "..")
            {
                return false;
            }
            if (folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
            if (folderName.IndexOf('/') >= 0 || folderName.IndexOf('\\') >= 0 || folderName.IndexOf(':') >= 0)
            {
                return false;
            }
            // Last check: Path.GetFileName drops any directory part, so the name must equal its
            // own result to count as a single path component.
            return string.Equals(Path.GetFileName(folderName), folderName, StringComparison.Ordinal);
        }

        // Resolves savesRoot\folderName and proves the result stays inside
        // savesRoot, so a crafted folderName can never escape the game's saves
        // directory. Returns false for any empty, unsafe, or escaping input.
        public static bool TryResolveSaveSubdirectory(string savesRoot, string folderName, out string resolvedDir)
        {
            resolvedDir = "";
            if (string.IsNullOrWhiteSpace(savesRoot) || !IsSafeSaveFolderName(folderName))
            {
                return false;
            }
            // Trailing separators are trimmed so the prefix below ends in exactly one separator,
            // for example "C:\Saves\" becomes "C:\Saves" and then "C:\Saves\".
            string fullRoot = Path.GetFullPath(savesRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string candidate = Path.GetFullPath(Path.Combine(fullRoot, folderName));
            // Adding the separator stops a sibling such as "C:\SavesOld\x" from matching the root
            // "C:\Saves". It also rejects a candidate that resolves to the root itself.
            string rootPrefix = fullRoot + Path.DirectorySeparatorChar;
            if (!candidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            resolvedDir = candidate;
            return true;
        }

        public static string GenerateUniqueSaveFolderName(
            string savesRoot,
            DateTime? timestamp = null)
        {
            DateTime value = timestamp ?? DateTime.Now;
            // The name has second resolution and uses invariant culture, so its digits don't vary
            // by locale. A second duplicate made within the same second collides, which is why the
            // suffix loop follows.
            string core = "REPO_SAVE_" + value.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
            if (!Directory.Exists(Path.Combine(savesRoot, core)))
            {
                return core;
            }

            // The counter starts at 2, so the first clash yields core_02. D2 pads to two digits,
            // and values above 99 simply print wider, up to 9999.
            for (int counter = 2; counter < 10000; counter++)
            {
                string candidate = $"{core}_{counter:D2}";
                if (!Directory.Exists(Path.Combine(savesRoot, candidate)))
                {
                    return candidate;
                }
            }

            // This runs only once every counter from 2 to 9999 is taken. The fallback uses six
            // GUID hex characters and isn't checked against existing folders.
            return core + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        public static string DuplicateSaveDirectory(
            string savesRoot,
            string sourceFolderName,
            DateTime? timestamp = null,
            Action<string, string> onPrimaryEs3Copied = null)
        {
            // Returns null when the source name is unsafe or its directory doesn't exist, so the
            // caller must handle a null name.
            if (!TryResolveSaveSubdirectory(savesRoot, sourceFolderName, out string sourceFullDir)
                || !Directory.Exists(sourceFullDir))
            {
                return null;
            }

            string newFolderName = GenerateUniqueSaveFolderName(savesRoot, timestamp);
            if (!TryResolveSaveSubdirectory(savesRoot, newFolderName, out string destinationFullDir))
            {
                return null;
            }

            // Entries whose names start with the source folder name get the new name as their
            // prefix. Other entries keep their names.
            CopyDirectoryWithPrefixRename(sourceFullDir, destinationFullDir, sourceFolderName, newFolderName);

            // The primary save is expected to share the folder's name, so a source "A" holding
            // "A.es3" yields NEW\NEW.es3.
            string copiedEs3 = Path.Combine(destinationFullDir, newFolderName + ".es3");
            if (File.Exists(copiedEs3))
            {
                // Mark the copied primary save as freshly written before
                // handing it to the caller.
                File.SetLastWriteTimeUtc(copiedEs3, DateTime.UtcNow);
                // The callback fires only when that file exists, and only after its write time has
                // been set.
                onPrimaryEs3Copied?.Invoke(newFolderName, copiedEs3);
            }

            return newFolderName;
        }

        private static void CopyDirectoryWithPrefixRename(
            string sourceDir,
            string destinationDir,
            string oldPrefix,
            string newPrefix)
        {
            Directory.CreateDirectory(destinationDir);

            foreach (string filePath in Directory.GetFiles(sourceDir))
            {
                string currentName = Path.GetFileName(filePath);
                string nextName = currentName;
                // The prefix match ignores case and is a plain prefix. With oldPrefix "SAVE_A",
                // the file "save_a_1.es3" becomes newPrefix + "_1.es3", and "SAVE_AB.es3" is
                // renamed too.
                if (currentName.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    nextName = newPrefix + currentName.Substring(oldPrefix.Length);
                }

                string destinationFilePath = Path.Combine(destinationDir, nextName);
                // Overwrites any file already at the destination path.
                File.Copy(filePath, destinationFilePath, true);
            }

            // Subfolders recurse with the same prefix rule, so renames apply at every depth.
            foreach (string subDirPath in Directory.GetDirectories(sourceDir))
            {
                string currentSubDirName = Path.GetFileName(subDirPath);
                string nextSubDirName = currentSubDirName;
                if (currentSubDirName.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    nextSubDirName = newPrefix + currentSubDirName.Substring(oldPrefix.Length);
                }

                string nestedDestinationDir = Path.Combine(destinationDir, nextSubDirName);
                CopyDirectoryWithPrefixRename(subDirPath, nestedDestinationDir, oldPrefix, newPrefix);
            }
        }
    }
}
