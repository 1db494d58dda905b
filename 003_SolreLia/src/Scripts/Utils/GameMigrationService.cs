/*
 * Locates the game directory and moves the game client between folders. The client is the same
 * fixed set of items throughout: two subdirectories, the game executable and a version file.
 * MigrateAsync checks that the source holds the client and that the target is neither the source
 * nor inside it, then copies each item that exists. EstimateSourceSize and GetAvailableFreeSpace
 * give the numbers needed to judge whether the target drive can hold the copy.
 * CleanupSourceGameFiles is separate from the copy: it deletes those items from a source directory
 * without checking any copy result.
 */
using SolreLia.Scripts.Log;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SolreLia.Scripts.Utils
{
    public static class GameMigrationService
    {
        /// <summary>
        /// The single list used for detection, sizing, copying and deleting, so all four always
        /// cover the same folders.
        /// </summary>
        private static readonly string[] GameClientDirectories = { "PeldaRo", "Engine" };
        private const string GameClientExe = "PeldaRo.exe";
        private const string VersionFileName = "version.json";

        /// <summary>
        /// A configured directory is used only if it exists on disk. Otherwise the launcher's base
        /// directory is returned.
        /// </summary>
        public static string GetEffectiveGameDirectory()
        {
            string configured = Config.ConfigManager.UserSettings?.GameInstallDirectory;
            if (!string.IsNullOrEmpty(configured) && Directory.Exists(configured))
            {
                return configured;
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static async Task<bool> MigrateAsync(string sourceDir, string targetDir, Action<string>? onProgress = null)
        {
            // Runs the copy on a thread-pool thread, so onProgress is called there too. A UI
            // caller must marshal those messages itself.
            return await Task.Run(() =>
            {
                try
                {
                    if (!HasGameClientFiles(sourceDir))
                    {
                        Logger.Warn("Game migration source has no client files: " + sourceDir);
                        return false;
                    }

                    // Rejects a target inside the source, such as source D:\Game with target
                    // D:\Game\New. Without this check, the recursive copy would walk into its own
                    // output.
                    if (IsSameDirectory(sourceDir, targetDir) || IsSubDirectoryOf(targetDir, sourceDir))
                    {
                        Logger.Warn($"Game migration target is unsafe. source='{sourceDir}', target='{targetDir}'");
                        return false;
                    }

                    Directory.CreateDirectory(targetDir);

                    // Copy directories
                    foreach (var dir in GameClientDirectories)
                    {
                        string sourceSubDir = Path.Combine(sourceDir, dir);
                        if (Directory.Exists(sourceSubDir))
                        {
                            onProgress?.Invoke($"Copying {dir}...");
                            // Items missing from the source are skipped silently, so a source with
                            // only the executable still migrates.
                            CopyDirectoryRecursive(sourceSubDir, Path.Combine(targetDir, dir));
                        }
                    }

                    // Copy exe
                    string sourceExe = Path.Combine(sourceDir, GameClientExe);
                    if (File.Exists(sourceExe))
                    {
                        onProgress?.Invoke("Copying PeldaRo.exe...");
                        // Overwrites any existing file in the target. The same holds for every
                        // file copied by CopyDirectoryRecursive.
                        File.Copy(sourceExe, Path.Combine(targetDir, GameClientExe), true);
                    }

                    // Copy version.json
                    string sourceVersion = Path.Combine(sourceDir, VersionFileName);
                    if (File.Exists(sourceVersion))
                    {
                        onProgress?.Invoke("Copying version.json...");
                        File.Copy(sourceVersion, Path.Combine(targetDir, VersionFileName), true);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // A failure part-way leaves the files copied so far in the target and returns
                    // false.
                    Logger.Error("Game migration failed", ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// Adds up only the client items, not the whole source directory. Files that cannot be read
        /// are left out by GetDirectorySize, so the result can fall short of the true size.
        /// </summary>
        public static long EstimateSourceSize(string sourceDir)
        {
            long totalBytes = 0;
            foreach (var dir in GameClientDirectories)
            {
                string subDir = Path.Combine(sourceDir, dir);
                if (Directory.Exists(subDir))
                {
                    totalBytes += GetDirectorySize(subDir);
                }
            }
            string exe = Path.Combine(sourceDir, GameClientExe);
            if (File.Exists(exe)) totalBytes += new FileInfo(exe).Length;
            string version = Path.Combine(sourceDir, VersionFileName);
            if (File.Exists(version)) totalBytes += new FileInfo(version).Length;
            return totalBytes;
        }

        public static bool HasGameClientFiles(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return false;

            // Either client subdirectory or the executable is enough. A version file on its own
            // does not count.
            return GameClientDirectories.Any(dir => Directory.Exists(Path.Combine(directory, dir)))
                   || File.Exists(Path.Combine(directory, GameClientExe));
        }

        public static long GetAvailableFreeSpace(string path)
        {
            // Measures the free space of the drive root that the full path resolves to. A path
            // with no root yields 0.
            string root = Path.GetPathRoot(Path.GetFullPath(path));
            if (root == null) return 0;
            var driveInfo = new DriveInfo(root);
            return driveInfo.AvailableFreeSpace;
        }

        public static bool IsSameDirectory(string path1, string path2)
        {
            string p1 = Path.GetFullPath(path1).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string p2 = Path.GetFullPath(path2).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Both paths are made absolute and stripped of trailing separators, then compared
            // ignoring case.
            return string.Equals(p1, p2, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSubDirectoryOf(string candidate, string parent)
        {
            // Adding a separator to both paths keeps sibling names from matching. "D:\Game2\" does
            // not start with "D:\Game\". A path equal to the parent also returns true.
            string p1 = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string p2 = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return p1.StartsWith(p2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first failing delete stops the loop, so items after it stay on disk. The error is
        /// only logged, and nothing is thrown.
        /// </summary>
        public static void CleanupSourceGameFiles(string sourceDir)
        {
            try
            {
                foreach (var dir in GameClientDirectories)
                {
                    string path = Path.Combine(sourceDir, dir);
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                        Logger.Info("Deleted migrated source directory: " + path);
                    }
                }

                string exe = Path.Combine(sourceDir, GameClientExe);
                if (File.Exists(exe))
                {
                    File.Delete(exe);
                    Logger.Info("Deleted migrated source executable: " + exe);
                }

                string version = Path.Combine(sourceDir, VersionFileName);
                if (File.Exists(version))
                {
                    File.Delete(version);
                    Logger.Info("Deleted migrated source version marker: " + version);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to cleanup source game files after migration", ex);
            }
        }

        private static void CopyDirectoryRecursive(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            // Copies the files at this level first, then recreates each subdirectory by recursion,
            // which preserves the full tree.
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, true);
            }

            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                string destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
                CopyDirectoryRecursive(subDir, destSubDir);
            }
        }

        private static long GetDirectorySize(string path)
        {
            long size = 0;
            foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                // Files that vanish or cannot be read while the tree is enumerated are skipped.
                try { size += new FileInfo(file).Length; } catch { }
            }
            return size;
        }
    }
}
