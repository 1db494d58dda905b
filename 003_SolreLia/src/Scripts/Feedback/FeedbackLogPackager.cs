/*
 * Packs the launcher, updater and update-log folders, plus the game's folders when the game sits
 * elsewhere, into one temporary zip to attach to feedback. TryCreateLogBundle creates the archive
 * and calls AddDirectoryIfExists once per source folder, giving each its own entry prefix so the
 * sources stay apart inside the zip. It then reopens the finished file to count entries and checks
 * the size. Every failure path deletes the partial file through SafeDelete and returns null. A
 * returned zip is left in the temp folder, and SafeDelete is public so the caller can remove it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SolreLia.Scripts.Log;
using SolreLia.Scripts.Utils;

namespace SolreLia.Scripts.Feedback
{
    internal static class FeedbackLogPackager
    {
        /// <summary>
        /// 50 MiB, that is 52,428,800 bytes, compared with the compressed file length and not the
        /// total size of the original logs.
        /// </summary>
        private const long MaxZipBytes = 50L * 1024L * 1024L;

        /// <summary>
        ///     Builds a zip from the launcher, updater, and SDK/game log directories.
        ///     Returns null if the zip is empty, would exceed the server limit, or cannot be created.
        /// </summary>
        public static string? TryCreateLogBundle()
        {
            // Declared outside the try so the catch can delete a partly written file.
            string? zipPath = null;
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var gameDir = GameMigrationService.GetEffectiveGameDirectory();
                // The timestamp plus a 32-hex-digit Guid ("N" format) keeps two bundles made in
                // the same second from sharing a name.
                zipPath = Path.Combine(
                    Path.GetTempPath(),
                    $"peldaro_logs_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.zip");

                // Both using blocks must close before the size and entry count are read, because
                // the archive's central directory is written on dispose and the file is incomplete
                // until then.
                using (var zipStream = File.Create(zipPath))
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
                {
                    AddDirectoryIfExists(archive, Path.Combine(baseDir, "Logs"), "launcher/Logs");
                    AddDirectoryIfExists(archive, Path.Combine(baseDir, "Updater", "Logs"), "updater/Logs");
                    AddDirectoryIfExists(archive, Path.Combine(baseDir, "lbpcupdatelog"), "sdk/lbpcupdatelog");

                    // When the game lives in the launcher folder, its Logs and lbpcupdatelog are
                    // the folders already added above, so adding them again would duplicate the
                    // same files under a second prefix.
                    if (!GameMigrationService.IsSameDirectory(baseDir, gameDir))
                    {
                        AddDirectoryIfExists(archive, Path.Combine(gameDir, "lbpcupdatelog"), "sdk_game/lbpcupdatelog");
                        AddDirectoryIfExists(archive, Path.Combine(gameDir, "Logs"), "game/Logs");
                    }
                }

                var size = new FileInfo(zipPath).Length;
                // A zip without entries still holds its end record, so the entries are counted.
                int entryCount;
                using (var written = ZipFile.OpenRead(zipPath))
                {
                    entryCount = written.Entries.Count;
                }

                // Happens when none of the folders exist or every file failed to open.
                if (entryCount == 0)
                {
                    SafeDelete(zipPath);
                    return null;
                }

                // For example, a 60 MiB zip is over the limit, so it is deleted, a warning is
                // logged and null is returned.
                if (size > MaxZipBytes)
                {
                    Logger.Warn($"Log bundle {size} bytes exceeds server limit; skipping log upload");
                    SafeDelete(zipPath);
                    return null;
                }

                return zipPath;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to create feedback log bundle", ex);
                if (zipPath != null)
                {
                    SafeDelete(zipPath);
                }

                return null;
            }
        }

        /// <summary>
        /// A missing folder is skipped without logging.
        /// </summary>
        private static void AddDirectoryIfExists(ZipArchive archive, string sourceDir, string entryPrefix)
        {
            if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
            {
                return;
            }

            System.Collections.Generic.IEnumerable<string> files;
            try
            {
                // ToList forces the whole recursive walk inside this try, so an access error while
                // enumerating drops only this folder instead of escaping from the foreach below.
                files = Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories).ToList();
            }
            catch (Exception ex)
            {
                Logger.Warn($"Skip log directory '{sourceDir}' in bundle: {ex.Message}");
                return;
            }

            foreach (var file in files)
            {
                try
                {
                    // For example, sourceDir C:\app\Logs and file C:\app\Logs\sub\a.log give
                    // "sub/a.log" and the entry "launcher/Logs/sub/a.log".
                    var relative = Path.GetRelativePath(sourceDir, file).Replace('\\', '/');
                    var entryName = $"{entryPrefix}/{relative}";
                    // The share flags let this open log files that another writer still holds
                    // open. The source is opened before CreateEntry, so a file that cannot be
                    // opened leaves no empty entry behind.
                    using var source = new FileStream(
                        file,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    using var target = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
                    source.CopyTo(target);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Skip log file '{file}' in bundle: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Never throws, so it can be called from a catch block; a failed delete is only logged.
        /// </summary>
        public static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to delete temp log bundle '{path}': {ex.Message}");
            }
        }
    }
}
