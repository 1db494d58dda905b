/*
 * Reports whether the game is running by testing a named system-wide mutex. If the mutex is
 * missing or can be taken without waiting, the game is treated as not running. If it is held, the
 * game is treated as running. When the check itself throws an unexpected error, the answer comes
 * instead from looking for a process running the game executable in the effective game directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SolreLia.Scripts.Log;

namespace SolreLia.Scripts.Utils
{
    internal static class GameMutex
    {
        public const string MutexName = @"Global\_EvvaVio_PeldaRo_Unique_Mutex";

        public static bool IsGameRunningUsingMutex()
        {
            try
            {
                try
                {
                    using var mutex = Mutex.OpenExisting(MutexName);
                    bool acquired = false;
                    try
                    {
                        // A zero timeout makes this a non-blocking test. It returns false while
                        // another process holds the mutex.
                        acquired = mutex.WaitOne(0, false);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means its owner exited without releasing it. This
                        // thread now owns it, so the game is treated as not running.
                        acquired = true;
                    }

                    if (acquired)
                    {
                        // We successfully acquired it, meaning game is NOT running.
                        try
                        {
                            // Ownership is handed back at once, so this process holds the mutex
                            // only for the length of the check.
                            mutex.ReleaseMutex();
                        }
                        catch
                        {
                            // Ignore release errors
                        }

                        return false;
                    }

                    return true;
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // Mutex doesn't exist, game is NOT running.
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error checking game running state using mutex", ex);
                // The fallback matches the full executable path, not just the process name.
                return IsProcessRunning(Path.Combine(GameMigrationService.GetEffectiveGameDirectory(), "PeldaRo.exe"));
            }
        }

        private static bool IsProcessRunning(string executablePath)
        {
            string fileName = Path.GetFileNameWithoutExtension(executablePath);
            if (string.IsNullOrEmpty(fileName)) return false;

            Process[] processes = Process.GetProcessesByName(fileName);
            foreach (var p in processes)
            {
                try
                {
                    // Comparing full paths means a copy of the game running from another folder
                    // does not count. Processes whose module cannot be read, for example because
                    // of access limits, are skipped.
                    if (string.Equals(p.MainModule?.FileName, executablePath, StringComparison.OrdinalIgnoreCase))
                    {
                        p.Dispose();
                        return true;
                    }
                }
                catch
                {
                    continue;
                }
                finally
                {
                    p.Dispose();
                }
            }

            return false;
        }
    }
}
