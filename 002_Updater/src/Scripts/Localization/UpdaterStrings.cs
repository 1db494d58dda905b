/*
 * Picks the UI language once at startup and serves localized text by key. InitFromArgs first looks
 * for a supported code after --lang. If none is given, it reads the Language value from
 * Config/user_settings.json under the install directory. Only codes present in Languages are ever
 * stored. Get looks the key up in the current table, then in the Chinese table, and finally
 * returns the key itself, so a missing key yields text rather than an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Updater.Scripts.Localization
{
    /// <summary>
    /// Updater 本地化字符串管理。
    /// 启动器通过 --lang 参数传入语言代码，Updater 使用对应语言的字符串表。
    /// </summary>
    internal static class UpdaterStrings
    {
        /// <summary>
        /// Defaults to zh-CN, so Chinese text is used until InitFromArgs runs. It only ever takes a
        /// key of Languages, which keeps the first lookup in Get meaningful.
        /// </summary>
        private static string _currentLang = "zh-CN";

        /// <summary>
        /// 从 --lang 参数初始化当前语言。
        /// </summary>
        public static void InitFromArgs()
        {
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists, which means a trailing
            // --lang with no value is ignored. Element 0 of GetCommandLineArgs is the program
            // path, so it never matches.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i].Equals("--lang", StringComparison.OrdinalIgnoreCase))
                {
                    var lang = args[i + 1];
                    // Only the first --lang counts. A supported code such as en is taken and the
                    // settings file is skipped, while an unsupported one like fr breaks out of the
                    // loop and falls back to user_settings.json.
                    if (Languages.ContainsKey(lang))
                    {
                        _currentLang = lang;
                        return;
                    }
                    break;
                }
            }
            
            TryReadLanguageFromUserSettings(args);
        }

        /// <summary>
        /// 从 user_settings.json 读取语言设置（兜底方式，当 --lang 参数未传入时使用）。
        /// </summary>
        private static void TryReadLanguageFromUserSettings(string[] args)
        {
            try
            {
                string installDir = AppDomain.CurrentDomain.BaseDirectory;
                for (var i = 0; i < args.Length - 1; i++)
                {
                    if (args[i].Equals("--install-dir", StringComparison.OrdinalIgnoreCase))
                    {
                        installDir = args[i + 1];
                        break;
                    }
                }

                var settingsPath = Path.Combine(installDir, "Config", "user_settings.json");
                if (!File.Exists(settingsPath))
                    return;

                var json = File.ReadAllText(settingsPath);
                // A malformed file, a root that is not an object, or a Language value that is not
                // a string makes JsonDocument throw. The catch below swallows it and leaves the
                // current language unchanged.
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("Language", out var langProp))
                {
                    var lang = langProp.GetString();
                    // A JSON null gives a null string and is skipped like an empty or unsupported
                    // code.
                    if (!string.IsNullOrEmpty(lang) && Languages.ContainsKey(lang))
                        _currentLang = lang;
                }
            }
            catch
            {
                // 读取失败使用默认语言
            }
        }

        /// <summary>
        /// 当前语言代码。
        /// </summary>
        public static string CurrentLang => _currentLang;

        /// <summary>
        /// 获取本地化字符串。如果 key 不存在，返回 key 本身。
        /// </summary>
        public static string Get(string key)
        {
            // Example: with en current and a key that only ZhCn has, the first lookup misses and
            // the Chinese text below is returned. A key in neither table comes back unchanged, so
            // Get("FOO") returns FOO.
            if (Languages.TryGetValue(_currentLang, out var dict) && dict.TryGetValue(key, out var value))
                return value;

            // 回退到中文
            if (ZhCn.TryGetValue(key, out var zh))
                return zh;

            return key;
        }

        /// <summary>
        /// 获取格式化后的本地化字符串。
        /// </summary>
        public static string Get(string key, params object[] args) => string.Format(Get(key), args);

        // ==================== 中文资源 ====================
        private static readonly Dictionary<string, string> ZhCn = new()
        {
            // 标题
            ["TITLE"] = "战争警戒启动器更新",

            // 状态文本
            ["CHECKING_UPDATE"] = "正在检查更新...",
            ["ALREADY_LATEST"] = "已是最新版本",
            ["NEW_VERSION_FOUND"] = "发现新版本: {0}",
            ["VERIFYING_FILE"] = "正在校验文件完整性...",
            ["VERIFY_FAILED"] = "文件校验失败，MD5 不匹配",
            ["WAITING_LAUNCHER_EXIT"] = "等待 Launcher 退出...",
            ["INSTALLING_UPDATE"] = "正在安装更新...",
            ["STARTING_LAUNCHER"] = "启动 Launcher...",
            ["UPDATE_FAILED"] = "更新失败: {0}\n\n将启动旧版本。",
            ["UPDATE_FAILED_TITLE"] = "更新失败",

            // 下载相关
            ["DOWNLOADING"] = "正在下载更新包...",
            ["CONFIRM_EXIT_TITLE"] = "确认退出",
            ["CONFIRM_EXIT_DOWNLOADING"] = "正在下载更新包，确定要退出吗？",
            ["DOWNLOAD_SPEED"] = "下载速度: {0}/S ({1}/{2})",
            ["REMAINING_TIME"] = "剩余时间: {0}",
            ["REMAINING_TIME_UNKNOWN"] = "剩余时间: --:--:--",
            ["INSTALLING"] = "安装中...",
            ["INSTALL_COMPLETE"] = "安装完成",
            ["INSTALL_CANCELLED"] = "安装已取消",
            ["INSTALLER_EXIT_CODE"] = "安装程序退出码: {0}",

            // 按钮
            ["PAUSE"] = "暂停",
            ["RESUME"] = "继续",
            ["CANCEL"] = "取消",
            ["DOWNLOAD_PAUSED"] = "下载已暂停",
            ["CONFIRM_CANCEL"] = "确定要取消下载并退出吗？\n取消后将不会启动更新。",
            ["CONFIRM_CANCEL_TITLE"] = "取消更新",
            ["UPDATE_CANCELLED"] = "更新已取消"
        };

        // ==================== 英文资源 ====================
        private static readonly Dictionary<string, string> En = new()
        {
            // 标题
            ["TITLE"] = "Launcher Update",

            // 状态文本
            ["CHECKING_UPDATE"] = "Checking for updates...",
            ["ALREADY_LATEST"] = "Already up to date",
            ["NEW_VERSION_FOUND"] = "New version found: {0}",
            ["VERIFYING_FILE"] = "Verifying file integrity...",
            ["VERIFY_FAILED"] = "File verification failed, MD5 mismatch",
            ["WAITING_LAUNCHER_EXIT"] = "Waiting for Launcher to exit...",
            ["INSTALLING_UPDATE"] = "Installing update...",
            ["STARTING_LAUNCHER"] = "Starting Launcher...",
            ["UPDATE_FAILED"] = "Update failed: {0}\n\nThe old version will be started.",
            ["UPDATE_FAILED_TITLE"] = "Update Failed",

            // 下载相关
            ["DOWNLOADING"] = "Downloading update...",
            ["CONFIRM_EXIT_TITLE"] = "Confirm Exit",
            ["CONFIRM_EXIT_DOWNLOADING"] = "Update is downloading, are you sure you want to exit?",
            ["DOWNLOAD_SPEED"] = "Speed: {0}/S ({1}/{2})",
            ["REMAINING_TIME"] = "Remaining: {0}",
            ["REMAINING_TIME_UNKNOWN"] = "Remaining: --:--:--",
            ["INSTALLING"] = "Installing...",
            ["INSTALL_COMPLETE"] = "Installation complete",
            ["INSTALL_CANCELLED"] = "Installation cancelled",
            ["INSTALLER_EXIT_CODE"] = "Installer exit code: {0}",

            // 按钮
            ["PAUSE"] = "Pause",
            ["RESUME"] = "Resume",
            ["CANCEL"] = "Cancel",
            ["DOWNLOAD_PAUSED"] = "Download paused",
            ["CONFIRM_CANCEL"] = "Are you sure you want to cancel and exit?\nThe update will not be applied.",
            ["CONFIRM_CANCEL_TITLE"] = "Cancel Update",
            ["UPDATE_CANCELLED"] = "Update cancelled"
        };

        /// <summary>
        /// Declared after ZhCn and En because static initializers run in text order; placed
        /// earlier, it would capture both tables as null. Its keys are the only codes accepted,
        /// matched case-sensitively by the default comparer, so EN is rejected.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Languages = new()
        {
            ["zh-CN"] = ZhCn,
            ["en"] = En
        };
    }
}
