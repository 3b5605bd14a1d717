// Stand-in for SFB.StandaloneFileBrowser (Standalone File Browser): no dialog; the answer is the path in VALVATOR_FILE_DIALOG_PATH, or none.
using System;

namespace SFB
{
    public partial class StandaloneFileBrowser
    {
        private const string PathVariable = "VALVATOR_FILE_DIALOG_PATH";

        public static void OpenFilePanelAsync(string title, string directory, string extension, bool multiselect, Action<string[]> cb)
        {
            // No dialog opens: the callback runs at once with ChosenPaths; title, folder, filters
            // and multiselect are unused.
            cb(ChosenPaths());
        }

        public static void OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect, Action<string[]> cb)
        {
            cb(ChosenPaths());
        }

        private static string[] ChosenPaths()
        {
            string path = Environment.GetEnvironmentVariable(PathVariable);
            return string.IsNullOrEmpty(path) ? new string[0] : new[] { path };
        }
    }

    public partial struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }
}
