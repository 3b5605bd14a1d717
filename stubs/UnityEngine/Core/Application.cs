// Stand-in for UnityEngine.Application (Unity engine): data folders under one root (env VALVATOR_DATA_ROOT), platform, quit.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static partial class Application
    {
        private const string DataRootVariable = "VALVATOR_DATA_ROOT";

        // Read on each access: tests point the variable at a temporary folder.
        private static string Root
        {
            get
            {
                var root = Environment.GetEnvironmentVariable(DataRootVariable);
                return string.IsNullOrEmpty(root) ? Path.Combine(Environment.CurrentDirectory, "valvator-data") : root;
            }
        }

        private static string Folder(params string[] parts)
        {
            var path = Path.Combine(Root, Path.Combine(parts));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Unlike Unity's per-product system folders, both sit under Root and are created on each
        /// read.
        /// </summary>
        public static string persistentDataPath => Folder("persistent");
        public static string dataPath => Folder("data");

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        public static bool isEditor => false;
        public static bool isPlaying => true;
        /// <summary>
        /// Fixed here; Unity returns the project's version setting.
        /// </summary>
        public static string version { get; } = "1.0.0";

        public static event Action quitting;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            PlayerPrefs.Save();
            EngineLoop.QuitRequested = true;
            quitting?.Invoke();
        }

        /// <summary>
        /// Only logs; Unity opens the URL.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }
}
