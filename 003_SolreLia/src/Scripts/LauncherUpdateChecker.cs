/*
 * Checks at startup whether a newer launcher is published and, if one is, starts a separate
 * Updater program and reports that the launcher should exit. CheckAndLaunchUpdaterAsync first
 * looks in the registry for an install directory that differs from the one this process runs from,
 * and stops with a message if it finds one. It then fetches a JSON version from the configured
 * update URL and compares it with the file version of the running executable. Only a strictly
 * newer remote version starts the Updater, which is passed the launcher path, the same config URL
 * and the current UI language. Any exception in the check is logged and yields false, so normal
 * startup continues.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using SolreLia.Scripts.Config;
using SolreLia.Scripts.Localization;
using SolreLia.Scripts.Log;
using SolreLia.Scripts.UI;
using Microsoft.Win32;

namespace SolreLia.Scripts
{
    /// <summary>
    /// Launcher 自身版本检查。
    /// 发现更新时启动 Updater，由 Updater 负责更新 Launcher 与 Client。
    /// </summary>
    internal static class LauncherUpdateChecker
    {
        /// <summary>
        /// Resolved against the application base directory in LaunchUpdater.
        /// </summary>
        private const string UpdaterRelativePath = @"Updater\Updater.exe";
        private const string ArgRemoteConfigUrl = "--remote-config-url";
        private const string InstallRegistryPath = @"Software\ZenmeTia\WarAlert";
        private const string InstallRegistryValue = "installPath";
        /// <summary>
        /// Read from the 32-bit view of HKLM for its InstallLocation value. The current-user key
        /// above is the fallback when that value is absent or blank.
        /// </summary>
        private const string UninstallRegistryPath =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\123456789_is1";
        private const string LauncherExeName = "SolreLia.exe";

        /// <summary>
        /// Read on every use, so a config change is picked up. It yields null when
        /// ConfigManager.Config is null.
        /// </summary>
        private static string UpdateConfigUrl => ConfigManager.Config?.UpdateConfigUrl;

        /// <summary>
        /// One shared client for every check. A request that takes longer than 10 seconds throws,
        /// and the catch in CheckAndLaunchUpdaterAsync turns that into false.
        /// </summary>
        private static readonly HttpClient SHttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Target of the remote JSON. With default System.Text.Json options, property names are
        /// matched case-sensitively, so the key must be exactly "Version".
        /// </summary>
        private sealed class RemoteVersionInfo
        {
            public string Version { get; set; } = "";
        }

        /// <summary>
        /// 检查 Launcher 自身版本。
        /// 有新版本时启动 Updater 并返回 true（主进程应退出）。
        /// </summary>
        public static async Task<bool> CheckAndLaunchUpdaterAsync()
        {
            try
            {
                if (TryGetConflictingInstall(out var registeredDir, out var currentDir))
                {
                    Logger.Warn(
                        $"检测到多个 Launcher 安装目录，阻止自更新。注册目录='{registeredDir}'，当前目录='{currentDir}'");
                    CustomMessageBox.Show(
                        string.Format(UiText.GetText("TEXT_LAUNCHER_INSTALL_DIR_CONFLICT"), registeredDir, currentDir),
                        UiText.GetText("TEXT_TIPS"),
                        MessageBoxButton.OK);
                    // Returns true even though no Updater was started, so the caller exits in the
                    // same way it does for an update, after the user has seen the conflict
                    // message.
                    return true;
                }

                var remoteVersion = await FetchRemoteVersionAsync();
                if (remoteVersion == null)
                    return false;

                var currentVersion = GetCurrentVersion();
                Logger.Info($"Launcher 版本检查: 当前={currentVersion}, 远程={remoteVersion}");

                if (remoteVersion <= currentVersion)
                    return false;

                Logger.Info($"发现 Launcher 新版本 {remoteVersion}，拉起 Updater");
                // If the Updater is missing or the config URL is blank, this returns false and the
                // launcher keeps running on its current version.
                return LaunchUpdater();
            }
            catch (Exception ex)
            {
                Logger.Error("Launcher 版本检查失败，跳过自更新", ex);
                return false;
            }
        }

        /// <summary>
        /// 检查 Updater 注册表中记录的 Launcher 安装目录是否与当前目录不一致。
        /// </summary>
        private static bool TryGetConflictingInstall(out string registeredDir, out string currentDir)
        {
            registeredDir = "";
            currentDir = NormalizeDirectory(AppContext.BaseDirectory);
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using var uninstallKey = hklm.OpenSubKey(UninstallRegistryPath);
                string value = uninstallKey?.GetValue("InstallLocation") as string;
                if (string.IsNullOrWhiteSpace(value))
                {
                    using var installKey = Registry.CurrentUser.OpenSubKey(InstallRegistryPath);
                    value = installKey?.GetValue(InstallRegistryValue) as string;
                }

                if (string.IsNullOrWhiteSpace(value))
                    return false;

                registeredDir = NormalizeDirectory(value);
                var launcherExe = Path.Combine(registeredDir, LauncherExeName);
                var uninstallExe = Path.Combine(registeredDir, "unins000.exe");
                // A registered directory counts as a conflict only if it still holds the launcher
                // or its uninstaller. This way a stale registry entry that points to a deleted
                // folder does not block startup. The directory comparison ignores case.
                return (File.Exists(launcherExe) || File.Exists(uninstallExe))
                       && !string.Equals(registeredDir, currentDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.Error("检查 Launcher 安装目录冲突失败，继续正常启动", ex);
                return false;
            }
        }

        private static string NormalizeDirectory(string path)
        {
            // Resolves relative paths and drops trailing separators, so "C:\Games\" and "C:\Games"
            // compare equal.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static async Task<Version> FetchRemoteVersionAsync()
        {
            var configUrl = UpdateConfigUrl;
            if (string.IsNullOrWhiteSpace(configUrl))
            {
                Logger.Warn("UpdateConfigUrl is not configured, skipping launcher update check.");
                return null;
            }

            var updateUrl = configUrl;
            // Adds a cache-busting query parameter. For example, "cfg.json" becomes
            // "cfg.json?_t=<ticks>", and "cfg.json?a=1" becomes "cfg.json?a=1&_t=<ticks>".
            var bust = configUrl.Contains('?') ? "&" : "?";
            var finalUrl = $"{updateUrl}{bust}_t={DateTime.Now.Ticks}";

            using var request = new HttpRequestMessage(HttpMethod.Get, finalUrl);
            // Together with the changing _t value, these headers ask intermediate caches to return
            // a fresh copy instead of an old version file.
            request.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
            request.Headers.Add("Pragma", "no-cache");

            Logger.Info($"Launcher 自更新请求: GET {finalUrl}");

            using var response = await SHttpClient.SendAsync(request);
            Logger.Info(
                $"Launcher 自更新响应: {(int)response.StatusCode} {response.StatusCode}, URL={response.RequestMessage?.RequestUri}");
            // A non-2xx status throws HttpRequestException here. The caller's catch then skips the
            // self-update.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            Logger.Info("远程版本信息: " + json);

            // Malformed JSON throws here and is handled by the caller's catch. A JSON null or a
            // missing or empty Version returns null below.
            var info = JsonSerializer.Deserialize<RemoteVersionInfo>(json);
            if (info == null || string.IsNullOrEmpty(info.Version))
            {
                Logger.Error("未能从远程更新配置中读取到版本信息: " + json);
                return null;
            }

            try
            {
                // Needs two to four numeric components. A value such as "v1.2" or "1" throws and
                // is turned into null.
                return Version.Parse(info.Version);
            }
            catch (Exception ex)
            {
                Logger.Error("解析远程版本号失败: '" + info.Version + "'", ex);
                return null;
            }
        }

        public static Version GetCurrentVersion()
        {
            try
            {
                // 使用当前进程路径进行自检，确保获取到最新的版本信息
                var path = Environment.ProcessPath;
                Logger.Info("查询自身 Launcher 版本，路径: " + path);

                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    var info = FileVersionInfo.GetVersionInfo(path);
                    Logger.Info(
                        $"Launcher 文件存在。FileVersion='{info.FileVersion}', ProductVersion='{info.ProductVersion}'");

                    if (!string.IsNullOrEmpty(info.FileVersion))
                        return new Version(info.FileVersion);
                    if (!string.IsNullOrEmpty(info.ProductVersion))
                        return new Version(info.ProductVersion);
                }
                else
                {
                    Logger.Warn("Launcher 可执行文件不存在: " + path);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("读取自身 Launcher 版本发生异常", ex);
            }

            Logger.Warn("未能获取自身版本信息，将返回默认版本 0.0.0.0");
            return new Version("0.0.0.0");
        }

        private static bool LaunchUpdater()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string updaterPath = Path.Combine(baseDir, UpdaterRelativePath);
            if (!File.Exists(updaterPath))
            {
                Logger.Error("Updater 不存在: " + updaterPath);
                return false;
            }

            // Falls back to the expected executable name in the base directory when the process
            // path is unavailable.
            string launcherPath = Environment.ProcessPath ?? Path.Combine(baseDir, LauncherExeName);
            string updateConfigUrl = UpdateConfigUrl;
            if (string.IsNullOrWhiteSpace(updateConfigUrl))
            {
                Logger.Error("UpdateConfigUrl 为空，无法向 Updater 传递更新配置地址。");
                return false;
            }

            string lang = LocalizationManager.Instance.CurrentLanguage;

            // With shell execute off, each ArgumentList entry is quoted separately, so paths with
            // spaces reach the Updater intact.
            var psi = new ProcessStartInfo
            {
                FileName = updaterPath,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(updaterPath)
            };
            psi.ArgumentList.Add("--launcher-path");
            psi.ArgumentList.Add(launcherPath);
            psi.ArgumentList.Add(ArgRemoteConfigUrl);
            psi.ArgumentList.Add(updateConfigUrl);
            psi.ArgumentList.Add("--lang");
            psi.ArgumentList.Add(lang);

            Logger.Info($"启动 Updater: Path='{updaterPath}', LauncherPath='{launcherPath}', UpdateConfigUrl='{updateConfigUrl}'");
            // Starts the Updater without waiting for it. Returning true tells
            // CheckAndLaunchUpdaterAsync's caller to exit.
            Process.Start(psi);
            return true;
        }
    }
}
