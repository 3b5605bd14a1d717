using System;
using System.Diagnostics;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Template.Scripts.Utilities
{
    public static class FileUtilities
    {
        public const char WinSeparator = '\\';
        public const char UnixSeparator = '/';
        
        public static string GetPackageAssetFullPath(params string[] components)
        {
            // The result is resolved against the current working directory, under
            // Packages/com.unity.ide.visualstudio.
            var path = Path.Combine("Packages", "com.unity.ide.visualstudio", Path.Combine(components));
            return Path.GetFullPath(path);
        }
        
        public static string GetAssetFullPath(string asset)
        {
            // Resolves to the project root, the parent of the Assets folder.
            var fullProjectPath = Path.GetFullPath(Path.Combine(Path.GetFullPath(Path.Combine(Application.dataPath, "..")))); 
            // If asset is rooted, Path.Combine returns asset itself and the project root is
            // ignored.
            var path = Path.Combine(fullProjectPath, asset.NormalizePathSeparators());
            return Path.GetFullPath(path);
        }
        
        /// <summary>
        /// Normalizes the path separators to the system's directory separator. These utilities are designed to always use '\\' for Windows and '/' for Unix.
        /// </summary>
        public static string NormalizePathSeparators(this string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            // Only one of these two branches runs on a given platform.
            if (Path.DirectorySeparatorChar == WinSeparator)
                path = path.Replace(UnixSeparator, WinSeparator);

            if (Path.DirectorySeparatorChar == UnixSeparator)
                path = path.Replace(WinSeparator, UnixSeparator);

            // Collapses doubled backslashes, e.g. "a//b" on Windows becomes "a\\b" and then "a\b".
            // Doubled forward slashes on Unix are kept.
            return path.Replace($"{WinSeparator}{WinSeparator}", WinSeparator + "");
        }

        public static string NormalizeWindowsToUnix(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            return path.Replace(WinSeparator, UnixSeparator);
        }

        /// <summary>
        /// Makes the path absolute
        /// </summary>
        public static string MakeAbsolutePath(this string path, string projectDirectory)
        {
            // A null or empty path returns string.Empty, not null.
            path = NormalizePathSeparators(path);
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            if (!Path.IsPathRooted(path))
            {
                // projectDirectory is used as given and the result is not passed through
                // GetFullPath, so any ".." segments remain.
                return Path.Combine(projectDirectory, path);
            }

            return path;
        }

        /// <summary>
        /// Removes the absolute path to get the relative path to the project
        /// </summary>
        internal static string MakeRelativeToProjectPath(string fileName)
        {
            var projectDirectory = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
            fileName = NormalizePathSeparators(fileName);

            if (!Path.IsPathRooted(fileName))
            {
                fileName = Path.Combine(projectDirectory, fileName);
            }
            
            if (!fileName.StartsWith(projectDirectory, StringComparison.OrdinalIgnoreCase))
            {
                // Files outside the project directory yield null.
                return null;
            }
            // The leading separator is trimmed. E.g. root "/p" and "/p/Assets/a.txt" give
            // "Assets/a.txt", and the root itself gives an empty string.
            return fileName.Substring(projectDirectory.Length).Trim(Path.DirectorySeparatorChar);
        }
        
        /// <summary>
        /// Returns true if the parameter only contains a filename (inside the current project directory)
        /// </summary>
        internal static bool IsFileInProjectRootDirectory(string fileName)
        {
            var relative = MakeRelativeToProjectPath(fileName);
            if (string.IsNullOrEmpty(relative))
                return false;
            
            // Note: MakeRelativeToProjectPath calls NormalizePathSeparators()
            return relative == Path.GetFileName(relative);
        }

        /// <summary>
        /// Creates the full directory path. Equivalent to Directory.CreateDirectory
        /// </summary>
        public static void EnsureDirectoryExists(string path)
        {
            path = NormalizePathSeparators(path);
            // CreateDirectory also creates every missing parent directory.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        
        /// <summary>
        /// Writes a text blob to a file. If the directory doesn't exist, it will be created. If the file already exists, it will be overwritten.
        /// </summary>
        /// <param name="filePath">Path of the file including directory and file name</param>
        /// <param name="content">Text to write to the file</param>
        public static void WriteToFile(string filePath, string content)
        {
            filePath = NormalizePathSeparators(filePath);
            EnsureDirectoryExists(Path.GetDirectoryName(filePath));

            File.WriteAllText(filePath, content);
        }

        /// <summary>
        /// Writes a text blob to a file. If the directory doesn't exist, it will be created. If the file already exists, it will be overwritten.
        /// </summary>
        /// <param name="directoryPath">Directory of where the file is located (eg "Assets/Resources")</param>
        /// <param name="fileName">Name of the file (eg "LoadMe.txt)</param>
        /// <param name="content">Text to write to the file</param>
        public static void WriteToFile(string directoryPath, string fileName, string content)
        {
            directoryPath = NormalizePathSeparators(directoryPath);
            WriteToFile(Path.Combine(directoryPath, fileName), content);
        }
        
        /// <summary>
        /// Appends a text blob to a file. If the directory doesn't exist, it will be created.
        /// </summary>
        /// <param name="filePath">Path of the file including directory and file name</param>
        /// <param name="content">Text to append to the file</param>
        public static async UniTask AppendToFileAsync(string filePath, string content)
        {
            filePath = NormalizePathSeparators(filePath);
            EnsureDirectoryExists(Path.GetDirectoryName(filePath));

            // AppendAllTextAsync creates the file if it does not exist yet.
            await File.AppendAllTextAsync(filePath, content);
        }
        
        /// <summary>
        /// Writes a text blob to a file. If the directory doesn't exist, it will be created. If the file already exists, it will be overwritten.
        /// </summary>
        /// <param name="filePath">Path of the file including directory and file name</param>
        /// <param name="content">Text to write to the file</param>
        public static async UniTask WriteToFileAsync(string filePath, string content)
        {
            filePath = NormalizePathSeparators(filePath);
            EnsureDirectoryExists(Path.GetDirectoryName(filePath));

            await File.WriteAllTextAsync(filePath, content);
        }

        /// <summary>
        /// Reads contents from a file.
        /// </summary>
        /// <returns>True if the file exists.</returns>
        public static bool TryReadFromFile(string filePath, out string content)
        {
            filePath = NormalizePathSeparators(filePath);
            
            if (File.Exists(filePath))
            {
                // Read errors such as denied access are thrown, not caught; only a missing file
                // returns false.
                content = File.ReadAllText(filePath);
                return true;
            }
            
            // A missing file is logged as an error rather than thrown, and content is set to null.
            Debug.LogError($"File not found: {filePath}");
            content = null;
            return false;
        }
        
        /// <summary>
        /// Reads contents from a file and returns null if the file doesn't exist.
        /// </summary>
        /// <returns>Contents of the file or null if the file doesn't exist.</returns>
        public static string ReadFromFile(string filePath)
        {
            filePath = NormalizePathSeparators(filePath);
            
            if (File.Exists(filePath))
            {
                return File.ReadAllText(filePath);
            }
            
            Debug.LogError($"File not found: {filePath}");
            return null;
        }
        
        /// <summary>
        /// Reads contents from a file.
        /// </summary>
        /// <param name="directoryPath">Directory of where the file is located (eg "Assets/Resources/exampleFile.txt")</param>
        /// <param name="fileName">Name of the file (eg "exampleFile.txt")</param>
        /// <param name="content">Outputs the contents of the file if it exists</param>
        /// <returns>True if the file exists.</returns>
        public static bool TryReadFromFile(string directoryPath, string fileName, out string content)
        {
            directoryPath = NormalizePathSeparators(directoryPath);
            
            var filePath = Path.Combine(directoryPath, fileName);
            // Logging of a missing file is left to the single-path overload.
            if (TryReadFromFile(filePath, out content))
            {
                return true;
            }

            content = null;
            return false;
        }
        
        /// <summary>
        /// Asynchronously reads contents from a file.
        /// </summary>
        /// <param name="filePath">Full path to the file.</param>
        /// <param name="onSuccess">Callback invoked with the file contents if successful.</param>
        /// <param name="onError">Callback invoked if there was an error reading the file.</param>
        /// <returns>True if the file exists and was read successfully; otherwise, false.</returns>
        public static async UniTask<bool> TryReadFromFileAsync(string filePath, Action<string> onSuccess, Action<string> onError = null)
        {
            filePath = NormalizePathSeparators(filePath);
            
            if (File.Exists(filePath))
            {
                string content = await File.ReadAllTextAsync(filePath);
                onSuccess?.Invoke(content);
                return true;
            }
    
            Debug.LogError($"File not found: {filePath}");
            // onError receives null, not a message.
            onError?.Invoke(null);
            return false;
        }
        
        /// <summary>
        /// Reads contents from a file.
        /// </summary>
        /// <param name="directoryPath">Directory of where the file is located (eg "Assets/Resources/exampleFile.txt")</param>
        /// <param name="fileName">Name of the file (eg "exampleFile.txt")</param>
        /// <returns>Contents of the file or null if the file doesn't exist.</returns>
        public static string ReadFromFile(string directoryPath, string fileName)
        {
            directoryPath = NormalizePathSeparators(directoryPath);
            return ReadFromFile(Path.Combine(directoryPath, fileName));
        }

        /// <summary>
        /// Reads contents from a file.
        /// </summary>
        public static bool TryReadFromDirectory(string directoryPath, string fileName, out string content)
        {
            directoryPath = NormalizePathSeparators(directoryPath);
            
            content = null;
            
            if (!Directory.Exists(directoryPath))
            {
                Debug.LogError($"Directory not found: {directoryPath}");
                return false;
            }
            
            try
            {
                // fileName is a search pattern, so wildcards match. Only the first hit is read,
                // and GetFiles does not guarantee any order.
                string[] files = Directory.GetFiles(directoryPath, fileName, SearchOption.AllDirectories);
                if (files.Length > 0)
                {
                    return TryReadFromFile(files[0], out content);
                }

                Debug.LogError($"File '{fileName}' not found in directory or subdirectories: {directoryPath}");
                return false;
            }
            catch (DirectoryNotFoundException ex)
            {
                // Reached when the directory vanishes between the Exists check and the search;
                // other IO exceptions propagate.
                Debug.LogError($"Directory not found while searching: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Wrapper around Path.Combine to make it more convenient for using with regular strings.
        /// It does not check if the file exists or not.
        /// </summary>
        public static string CombineDirectoryAndFileName(string directoryPath, string fileName)
        {
            directoryPath = NormalizePathSeparators(directoryPath);
            return Path.Combine(directoryPath, fileName);
        }
        
        /// <summary>
        /// Checks if a filename has the "extension" and if not, appends it.
        /// extension is withOUT the leading '.' 
        /// </summary>
        public static string AddExtensionIfNecessary(string fileName, string extension)
        {
            // Both "txt" and ".txt" are accepted.
            if (!extension.StartsWith(@"."))
            {
                extension = "." + extension;
            }

            // The comparison is case-sensitive, e.g. "a.TXT" with "txt" becomes "a.TXT.txt".
            if (!fileName.EndsWith(extension))
            {
                fileName += extension;
            }

            return fileName;
        }

        /// <summary>
        /// {project-folder}/ or {build-folder}/ depending on if it's in the editor or not
        /// </summary>
        public static string DataPathParent
        {
            get
            {
                try
                {
                    var path = Path.GetDirectoryName(Application.dataPath).NormalizePathSeparators();

                    // In a macOS player, dataPath is "<folder>/Name.app/Contents", so its parent
                    // is the .app bundle. Step up once more to reach the folder holding it.
                    if (path != null && path.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                    {
                        path = Path.GetDirectoryName(path).NormalizePathSeparators();
                    }
                    
                    return path;

                }
                catch (Exception e)
                {
                    Debug.LogError($"Error retrieving DataPathParent: {e.Message}");
                    // Callers get null instead of an exception.
                    return null;
                }
            }
        }
        
        public static bool IsValidRelativePath(string relativePath)
        {
            // If the path is rooted, it's not a relative path
            if (Path.IsPathRooted(relativePath))
            {
                return false;
            }

            // An invalid relative path might include '..' to navigate outside the directory
            if (relativePath.Contains(@".."))
            {
                // This also rejects names that merely contain "..", such as "a..b".
                return false;
            }

            // Check for invalid path characters
            foreach (char invalidChar in Path.GetInvalidPathChars())
            {
                if (relativePath.Contains(invalidChar))
                {
                    return false;
                }
            }

            // It's a valid relative path
            return true;
        }
    }
}
