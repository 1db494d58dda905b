/*
 * Loads the launcher's configuration and keeps it in static state. There are three parts: launcher
 * endpoints read from a local JSON file and then patched from a remote JSON document, user
 * settings, and UI viewport sizes. InitializeAsync fixes the order. The local launcher config
 * comes first, because the remote step only overwrites fields on an existing Config object. Then
 * come the remote fetch, then user settings and UI config, and finally the Windows Run registry
 * entry is synced with StartOnBoot. Each loader catches its own exceptions and falls back to null
 * or defaults, so startup continues even when files are missing or broken.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace SolreLia.Scripts.Config;

/// <summary>
/// Shape of the local launcher config JSON, whose keys are matched case-insensitively on load. The
/// five update and server-state endpoint properties are cleared and replaced from the remote
/// document, and they return to their file values only when every remote URL fails.
/// </summary>
public class LauncherConfig
{
    /// <summary>
    /// 玩家反馈总开关。
    /// </summary>
    public bool EnablePlayerFeedback { get; set; } = true;

    /// <summary>指向 FeedbackServer 根 URL。</summary>
    public string? FeedbackServerUrl { get; set; }

    /// <summary>
    /// Telemetry 开关。
    /// </summary>
    public bool EnableTelemetry { get; set; } = true;
    public string NewsUrl { get; set; }
    public string ServerStateUrl { get; set; }
    public string UpdateConfigUrl { get; set; }
    public string BaseHost { get; set; }
    public string UserAgreementUrl { get; set; }
    public string PrivacyPolicyUrl { get; set; }
    public string UpdateRegistryUrl { get; set; }

    /// <summary>
    /// 多个下载补丁入口 URL。
    /// </summary>
    public List<string> UpdateRegistryUrls { get; set; }

    public string UpdateCdnBaseUrl { get; set; }

    public Dictionary<string, string> SocialLinks { get; set; }
}

/// <summary>
/// Subset of launcher fields taken from the remote document; other keys in that JSON are ignored. A
/// key absent there deserializes to null, and that null still overwrites the local value.
/// </summary>
internal sealed class RemoteLauncherConfig
{
    public string UpdateConfigUrl { get; set; }
    public string ServerStateUrl { get; set; }
    public string UpdateRegistryUrl { get; set; }
    public List<string> UpdateRegistryUrls { get; set; }
    public string UpdateCdnBaseUrl { get; set; }
}

/// <summary>
/// 用户设置配置类
/// </summary>
public class UserSettings
{
    public string Language { get; set; } = "zh-CN";
    public bool StartOnBoot { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool ShowLauncherAfterGameExit { get; set; } = true;
    public bool ExitLauncherOnClose { get; set; } = false;
    public string GameInstallDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Only reported by GetDownloadSpeed while UseLimitedDownloadSpeed is true.
    /// </summary>
    public int DownloadLimitKb { get; set; }
    public bool UseLimitedDownloadSpeed { get; set; } = false;
    /// <summary>
    /// A disabled limit and a stored limit of 0 both come out as 0; e.g. DownloadLimitKb 512 with
    /// the flag false yields 0, and with the flag true yields 512.
    /// </summary>
    public int GetDownloadSpeed()
    {
        if (UseLimitedDownloadSpeed) return DownloadLimitKb;
        else return 0;
    }
}

/// <summary>
/// UI 视口配置类
/// </summary>
public class UIConfig
{
    /// <summary>
    /// These defaults apply when the UI config file is missing, fails to parse, or deserializes to
    /// null.
    /// </summary>
    public double DesignWidth { get; set; } = 2489.0;
    public double DesignHeight { get; set; } = 1400.0;
    public double UIScale { get; set; } = 0.75;
}

public static class ConfigManager
{
    /// <summary>
    /// Paths are resolved against the application base directory, not the current working
    /// directory.
    /// </summary>
    private const string DefaultRelativePath = @"Config\launcher_config.json";
    private const string UIConfigRelativePath = @"Config\ui_config.json";
    private const string UserSettingsRelativePath = @"Config\user_settings.json";
    /// <summary>
    /// Tried in order; the first URL that returns a parsable document wins, and the rest are not
    /// requested.
    /// </summary>
    private static readonly string[] RemoteConfigUrls = new[]
    {
        "http://json_server1.example/PeldaRo_PC/CN_Official/0914/launcher_config_260914.json",
        "http://json_server2.example/PeldaRo_PC/CN_Official/0914/launcher_config_260914.json"
    };

    /// <summary>
    /// One shared client for every remote config attempt; the 10-second timeout bounds each
    /// request, so an unreachable first server delays the second attempt by about that long.
    /// </summary>
    private static readonly HttpClient SHttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(10),
    };
    /// <summary>
    /// Null when no local config file exists or it fails to parse, so readers must handle null.
    /// </summary>
    public static LauncherConfig? Config { get; private set; }
    /// <summary>
    /// Starts as defaults, so it is non-null even before InitializeAsync runs.
    /// </summary>
    public static UIConfig UIConfig { get; private set; } = new();
    public static UserSettings? UserSettings { get; private set; }

    /// <summary>
    /// The steps run in sequence, and awaiting this completes all of them before the static
    /// properties are read.
    /// </summary>
    public static async Task InitializeAsync()
    {
        // Must precede the remote fetch, since remote values are written into the Config instance
        // this creates.
        Load();

        await LoadRemoteConfigAsync();

        LoadUserSettings();

        LoadUIConfig();

        // Applies the stored boot preference on every start, so the Run entry is rewritten with
        // the current executable path, or removed, on each launch.
        if (UserSettings != null)
        {
            SetStartupRegistry(UserSettings.StartOnBoot);
        }
    }

    /// <summary>
    /// Overwrites the five endpoint fields of Config from the first remote document that downloads
    /// and parses. If none does, the whole Config is reloaded from disk.
    /// </summary>
    private static async Task LoadRemoteConfigAsync()
    {
        // 清空旧值避免上次会话缓存残留
        if (Config != null)
        {
            Config.UpdateConfigUrl = null;
            Config.ServerStateUrl = null;
            Config.UpdateRegistryUrl = null;
            Config.UpdateRegistryUrls = null;
            Config.UpdateCdnBaseUrl = null;
        }

        foreach (var remoteConfigUrl in RemoteConfigUrls)
        {
            try
            {
                var url = remoteConfigUrl;
                // Appends a ticks timestamp as a cache-busting query parameter, joined with '&' if
                // the URL already has a query and with '?' otherwise; e.g. a URL ending in .json
                // becomes .json?_t= followed by the current ticks.
                var sep = remoteConfigUrl.Contains('?') ? "&" : "?";
                var timestamp = $"_t={DateTime.Now.Ticks}";
                var bustUrl = url + sep + timestamp;

                using var request = new HttpRequestMessage(HttpMethod.Get, bustUrl);
                request.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
                request.Headers.Add("Pragma", "no-cache");

                Log.Logger.Info($"远程启动器配置请求: GET {bustUrl}");
                using var response = await SHttpClient.SendAsync(request);
                Log.Logger.Info($"远程启动器配置响应: {(int)response.StatusCode} {response.StatusCode}, URL={response.RequestMessage?.RequestUri}");
                // Throws on a non-2xx status; the catch below logs it and the loop moves to the
                // next URL.
                response.EnsureSuccessStatusCode();

                var jsonString = await response.Content.ReadAsStringAsync();
                var remoteConfig = JsonSerializer.Deserialize<RemoteLauncherConfig>(jsonString, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // Deserialize returns null only for a literal JSON null; malformed JSON throws
                // instead and lands in the catch.
                if (remoteConfig == null)
                {
                    Log.Logger.Error(
                        $"Failed to parse remote launcher config. URL={remoteConfigUrl}");
                    continue;
                }

                // With Config null nothing is stored and the log below prints empty values, but
                // the loop still ends at the return.
                if (Config != null)
                {
                    Config.UpdateConfigUrl = remoteConfig.UpdateConfigUrl;
                    Config.ServerStateUrl = remoteConfig.ServerStateUrl;
                    Config.UpdateRegistryUrl = remoteConfig.UpdateRegistryUrl;
                    Config.UpdateRegistryUrls = remoteConfig.UpdateRegistryUrls;
                    Config.UpdateCdnBaseUrl = remoteConfig.UpdateCdnBaseUrl;
                }
                Log.Logger.Info(
                    $"Remote launcher config loaded successfully. " +
                    $"URL='{remoteConfigUrl}', " +
                    $"UpdateConfigUrl='{Config?.UpdateConfigUrl}', " +
                    $"UpdateRegistryUrl='{Config?.UpdateRegistryUrl}', " +
                    $"UpdateCdnBaseUrl='{Config?.UpdateCdnBaseUrl}'");

                return; // 当前 URL 成功则直接返回
            }
            catch (Exception ex)
            {
                Log.Logger.Error(
                    $"Failed to load remote launcher config. URL={remoteConfigUrl}", ex);
            }
        }

        // 上面已清空本地地址，全部失败时重新读取本地配置
        Load();
        // Reached only after every URL failed; by this point Config has been replaced by a fresh
        // read of the local file, which restores the cleared endpoint fields.
        Log.Logger.Error("Failed to load remote launcher config from all configured URLs, continuing with local config.");
    }

    /// <summary>
    /// Looks for the file in this order: the explicit path, else Config\launcher_config.json under
    /// the base directory, else launcher_config.json directly in the base directory. The root
    /// fallback is checked even when a path was passed. A missing file or any exception leaves
    /// Config null instead of throwing.
    /// </summary>
    private static void Load(string? path = null)
    {
        try
        {
            var basePath = AppDomain.CurrentDomain.BaseDirectory;
            path ??= Path.Combine(basePath, DefaultRelativePath);

            if (!File.Exists(path))
            {
                // 兼容：配置文件可能直接放在程序根目录
                var rootPath = Path.Combine(basePath, "launcher_config.json");
                if (File.Exists(rootPath))
                {
                    path = rootPath;
                }
            }

            if (!File.Exists(path))
            {
                Config = null;
                return;
            }

            var json = File.ReadAllText(path);
            // A document that is the JSON literal null also leaves Config null here.
            Config = JsonSerializer.Deserialize<LauncherConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch (Exception ex)
        {
            // 配置加载失败不应影响程序启动
            Config = null;
            Log.Logger.Error("Failed to load launcher config. " + ex.Message);
        }
    }

    /// <summary>
    /// A missing file leaves the current UIConfig untouched, while a read or parse failure resets
    /// it to defaults.
    /// </summary>
    private static void LoadUIConfig()
    {
        try
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UIConfigRelativePath);

            if (!File.Exists(path))
            {
                Log.Logger.Warn("UI config file not found: " + path + ", using defaults.");
                return;
            }

            var json = File.ReadAllText(path);
            UIConfig = JsonSerializer.Deserialize<UIConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new UIConfig();
        }
        catch (Exception ex)
        {
            UIConfig = new UIConfig();
            Log.Logger.Error("Failed to load UI config. " + ex.Message);
        }
    }

    /// <summary>
    /// UserSettings is non-null after this runs, because a missing file, null JSON and exceptions
    /// all yield a default instance. The defaults are not written to disk here; only
    /// SaveUserSettings creates the file.
    /// </summary>
    private static void LoadUserSettings(string? path = null)
    {
        try
        {
            var basePath = AppDomain.CurrentDomain.BaseDirectory;
            path ??= Path.Combine(basePath, UserSettingsRelativePath);

            if (!File.Exists(path))
            {
                Log.Logger.Error("User settings file not found, creating defaults.");
                UserSettings = new UserSettings();
                return;
            }

            var json = File.ReadAllText(path);
            UserSettings = JsonSerializer.Deserialize<UserSettings>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new UserSettings();
        }
        catch (Exception ex)
        {
            UserSettings = new UserSettings();
            Log.Logger.Error("User settings file not found, creating defaults. " + ex.Message);
        }
    }

    /// <summary>
    /// Writes indented JSON and creates the Config folder if needed; if no settings are loaded, it
    /// saves a default instance. Errors are only logged, so the call returns normally even if
    /// nothing was written.
    /// </summary>
    public static void SaveUserSettings(string? path = null)
    {
        try
        {
            var basePath = AppDomain.CurrentDomain.BaseDirectory;
            path ??= Path.Combine(basePath, UserSettingsRelativePath);

            // 确保目录存在
            var directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // 序列化用户设置
            var json = JsonSerializer.Serialize(UserSettings ?? new UserSettings(), new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // 保存到文件
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            Log.Logger.Error("Failed to save user settings. " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces the in-memory settings and syncs the registry at once, but does not persist to
    /// disk; SaveUserSettings does that.
    /// </summary>
    public static void SetUserSettings(UserSettings settings)
    {
        UserSettings = settings;
        // 更新开机启动注册表
        SetStartupRegistry(settings.StartOnBoot);
    }

    /// <summary>
    /// 设置开机启动注册表项
    /// </summary>
    /// <param name="enable">是否启用开机启动</param>
    public static void SetStartupRegistry(bool enable)
    {
        // Opened writable under HKEY_CURRENT_USER, so it affects only the current Windows user;
        // the key is disposed when the method returns.
        using var key =
            Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
        try
        {
            const string appName = "PeldaRo Launcher";

            // 优先用 MainModule.FileName（当前宿主进程的真实可执行文件）；
            // Assembly.Location 在单文件发布下会返回空串，因此只作为兜底。
            string? executablePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                executablePath = Assembly.GetEntryAssembly()?.Location;
            }

            // 若当前在 *.dll（开发期 DLL 运行）下，自动换算为形态一致的 *.exe（单 exe 发布形态）
            if (!string.IsNullOrWhiteSpace(executablePath) &&
                !executablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // A failure here only keeps the original path.
                try
                {
                    // E.g. a path ending in App.dll becomes App.exe, which is used only if that
                    // file exists beside it.
                    string guessedExe = Path.ChangeExtension(executablePath, ".exe");
                    if (File.Exists(guessedExe))
                    {
                        executablePath = guessedExe;
                    }
                }
                catch (Exception ex)
                {
                    Log.Logger.Error("Failed to change executable extension", ex);
                }
            }

            if (key != null)
            {
                if (enable)
                {
                    // Non-empty paths are quoted so that spaces in the directory survive the Run
                    // entry's command-line parsing; an empty or missing path is written as an
                    // empty string.
                    key.SetValue(appName,
                        (string.IsNullOrWhiteSpace(executablePath)
                            ? executablePath
                            : $"\"{executablePath}\"") ?? string.Empty);
                    Log.Logger.Info("Added startup registry entry");
                }
                else
                {
                    // Passing false makes deleting an absent value a no-op instead of an
                    // exception.
                    key.DeleteValue(appName, false);
                    Log.Logger.Info("Removed startup registry entry");
                }
            }
            else
            {
                Log.Logger.Error("Failed to open startup registry key");
            }
        }
        catch (Exception ex)
        {
            Log.Logger.Error("Failed to update startup registry", ex);
        }
    }
}
