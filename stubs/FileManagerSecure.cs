// Stand-in for the host game's secure file access and its file browser: real file operations
// relative to the current folder, and a browser that answers with the path the host's part set
// (SuperController.DialogAnswer).
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MVR.FileManagementSecure
{
    public static class FileManagerSecure
    {
        public static void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public static bool DirectoryExists(string path, bool onlySystemFiles = false) => Directory.Exists(path);

        public static bool FileExists(string path, bool onlySystemFiles = false) => File.Exists(path);

        /// <summary>
        /// The files of a folder, none for a missing one.
        /// </summary>
        public static string[] GetFiles(string dir, string pattern = null) =>
            Directory.Exists(dir) ? Directory.GetFiles(dir, pattern ?? "*").Select(f => f.Replace('\\', '/')).ToArray() : new string[0];

        public static string GetFileName(string path) => Path.GetFileName(path);

        public static void MoveFile(string oldPath, string newPath, bool overwrite = true) => File.Move(oldPath, newPath, overwrite);

        public static void CopyFile(string oldPath, string newPath, bool restrictPath = false) => File.Copy(oldPath, newPath, true);

        public static void DeleteFile(string path) => File.Delete(path);

        /// <summary>
        /// For "X.latest", the highest N among the folders AddonPackages/X.N; -1 when there is none.
        /// </summary>
        public static int GetPackageVersion(string packageUid)
        {
            var baseName = packageUid.EndsWith(".latest") ? packageUid.Substring(0, packageUid.Length - 7) : packageUid;
            if (!Directory.Exists("AddonPackages"))
            {
                return -1;
            }

            var pattern = new Regex("^" + Regex.Escape(baseName) + @"\.(\d+)$");
            return Directory.GetDirectories("AddonPackages").Select(Path.GetFileName).Select(d => pattern.Match(d))
                .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(-1).Max();
        }
    }
}

namespace uFileBrowser
{
    public delegate void FileBrowserCallback(string path);

    public class ShortCut
    {
    }

    public class FileBrowser
    {
        internal SuperController owner;

        public string title;
        public string fileRemovePrefix;
        public bool hideExtension;
        public bool keepOpen;
        public string fileFormat;
        public string defaultPath;
        public bool showDirs;
        public System.Collections.Generic.List<ShortCut> shortCuts;
        public bool browseVarFilesAsDirectories;
        public bool textEntry;

        public void SetTitle(string value) => title = value;

        public void SetTextEntry(bool value) => textEntry = value;

        public void ActivateFileNameField()
        {
        }

        public void Show(FileBrowserCallback callback, bool clearCurrentPath = true) => owner.Answer(callback);
    }
}
