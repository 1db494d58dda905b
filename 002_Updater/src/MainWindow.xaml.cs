/*
 * Runs a self-update of the launcher inside a WPF window. On load it first makes sure it is
 * running from its copy in the temp update folder, and otherwise copies itself there and
 * relaunches with the same settings. The copy fetches a JSON update description and compares its
 * version with the launcher file's version. If the remote version is newer, it downloads the
 * installer through a resumable downloader, checks its MD5, waits for or ends running launcher
 * processes, runs the installer elevated and starts the launcher again. Download progress is
 * stored in lock-guarded fields and drawn by a half-second dispatcher timer, while installer
 * progress arrives as window messages through a hook added on Loaded.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Updater.Scripts;
using Updater.Scripts.Log;
using Updater.Scripts.Net;
using Updater.Scripts.UI;
using Updater.Scripts.Localization;

namespace Updater;

public partial class MainWindow : Window
{
	/// <summary>
	/// Win32 calls used by BringWindowToFront to restore the window and raise it above other
	/// windows.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(IntPtr hWnd);

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

	/// <summary>
	/// Set on Loaded once the window handle exists and cleared on Unloaded, so the hook is removed
	/// exactly once.
	/// </summary>
	private System.Windows.Interop.HwndSource? _hwndSource;
	/// <summary>
	/// Message ID handed to the installer on its command line and matched in WndProc; the installer
	/// sends the percent in wParam and the phase in lParam.
	/// </summary>
	private const int WM_MY_INSTALL_PROGRESS = 0x18DC;
	private const int SW_RESTORE = 9;

	/// <summary>
	/// Design and window sizes handed to WindowSizingHelper when the window loads.
	/// </summary>
	private const double DesignWidth = 2489d;
	private const double DesignHeight = 1400d;
	private const double WindowWidth = 1031d;
	private const double WindowHeight = 747d;
	/// <summary>
	/// Fallback launcher path under the install dir, and, without its extension, the process name
	/// searched for in WaitForLauncherExit.
	/// </summary>
	private const string LauncherExeName = "SolreLia.exe";
	private const string UpdaterExeName = "Updater.exe";
	/// <summary>
	/// Switches read by the Resolve methods and written again by RelaunchFromTemp, so the temp copy
	/// receives the same settings.
	/// </summary>
	private const string ArgInstallDir = "--install-dir";
	private const string ArgLauncherPath = "--launcher-path";
	private const string ArgRemoteConfigUrl = "--remote-config-url";
	private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
	/// <summary>
	/// Fixed folder that is both where this updater relaunches itself and where the installer is
	/// downloaded; IsRunningFromTemp compares the base directory against it.
	/// </summary>
	private readonly string _tempDir = Path.Combine(Path.GetTempPath(), "LauncherUpdate");
	private ResumableDownloader? _downloader;
	private readonly object _progressLock = new();
	/// <summary>
	/// True from the start of DownloadInstaller until DownloadCompleted fires; gates pausing and
	/// the exit and cancel confirmations.
	/// </summary>
	private bool _isDownloading;
	/// <summary>
	/// Set when the user confirms cancelling a download, so the error path in MainWindow_Loaded
	/// does not start the launcher.
	/// </summary>
	private bool _userCanceled;
	private readonly string _installDir;
	private readonly string _launcherPath;
	private readonly string? _remoteConfigUrl;

	/// <summary>
	/// Latest values reported by the downloader, written in OnDownloadProgress and read by
	/// RefreshDownloadUi, both under _progressLock.
	/// </summary>
	private long _latestDownloaded;
	private long _latestTotal;
	private double _latestPercent;
	/// <summary>
	/// Speed state touched only by RefreshDownloadUi and its reset in DownloadInstaller; speed is
	/// the bytes gained since the previous refresh divided by the seconds between refreshes.
	/// </summary>
	private long _lastDownloadedBytes;
	private DateTime _lastSpeedTime;
	private double _downloadSpeed;
	private readonly System.Windows.Threading.DispatcherTimer _uiRefreshTimer;

	public MainWindow()
	{
		// Localization is initialized before any UI string is read.
		InitializeComponent();

		// 根据启动参数初始化本地化
		UpdaterStrings.InitFromArgs();
		this.Title = UpdaterStrings.Get("TITLE");
		TitleTextBlock.Text = UpdaterStrings.Get("TITLE");
		BtnPause.Content = UpdaterStrings.Get("PAUSE");
		BtnCancel.Content = UpdaterStrings.Get("CANCEL");
		TextRemainingTime.Text = UpdaterStrings.Get("REMAINING_TIME_UNKNOWN");

		// _installDir must be resolved first, because ResolveLauncherPath falls back to a path
		// under it.
		_installDir = ResolveInstallDir();
		_launcherPath = ResolveLauncherPath();
		_remoteConfigUrl = ResolveRemoteConfigUrl();

		Logger.Info("安装目录:" + _installDir);
		Logger.Info("Launcher路径:" + _launcherPath);
		Logger.Info("远程版本配置 URL:" + (_remoteConfigUrl ?? "<未提供>"));

		// 在 Loaded 事件中获取窗口句柄并把 Hook 加到消息路由上
		Loaded += (s, e) =>
		{
			// The handle exists only once the window is loaded, so the hook for installer progress
			// messages is added here rather than earlier in the constructor.
			var wih = new System.Windows.Interop.WindowInteropHelper(this);
			_hwndSource = System.Windows.Interop.HwndSource.FromHwnd(wih.Handle);
			_hwndSource?.AddHook(WndProc);

			// 尝试将窗口置为前景
			try { BringWindowToFront(); } catch { }
		};
		Unloaded += (s, e) =>
		{
			if (_hwndSource != null)
			{
				_hwndSource.RemoveHook(WndProc);
				_hwndSource = null;
			}
		};

		// Background-priority timer that ticks every 500 ms; DownloadInstaller starts it and stops
		// it.
		_uiRefreshTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
		{
			Interval = TimeSpan.FromMilliseconds(500)
		};
		_uiRefreshTimer.Tick += OnUiRefreshTick;

		// Subscribed after the hook handler, so the hook is in place before the update sequence
		// can reach the installer.
		Loaded += MainWindow_Loaded;
	}

	/// <summary>
	/// Any exception from the steps below, including a download failure, an MD5 mismatch or a
	/// nonzero installer exit code, lands in the catch, which shows it, starts the launcher unless
	/// the user cancelled, and shuts down.
	/// </summary>
	private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
	{
		try
		{
			WindowSizingHelper.ApplyDesignSize(DesignWidth, DesignHeight);
			WindowSizingHelper.ApplyWindowSize(this, WindowWidth, WindowHeight);

			// 如果不是在临时目录中运行则复制自身到临时目录并重启
			if (!IsRunningFromTemp())
			{
				// RelaunchFromTemp shuts this instance down, and the return keeps it from
				// continuing the update.
				RelaunchFromTemp();
				return;
			}

			UpdateStatus(UpdaterStrings.Get("CHECKING_UPDATE"));

			// 下载并读取更新配置
			var updateInfo = await DownloadUpdateConfig();
			// Null only when no valid URL was given; network or JSON errors throw instead and
			// reach the catch.
			if (updateInfo == null)
			{
				Logger.Warn("无法获取远程启动器配置，跳过更新并返回 Launcher。");
				StartLauncher();
				Application.Current.Shutdown();
				return;
			}

			if (!NeedUpdate(updateInfo))
			{
				UpdateStatus(UpdaterStrings.Get("ALREADY_LATEST"));
				// Short pause so the "already latest" status stays visible before the window
				// closes.
				await Task.Delay(1500);
				StartLauncher();
				Application.Current.Shutdown();
				return;
			}

			UpdateStatus(UpdaterStrings.Get("NEW_VERSION_FOUND", updateInfo.Version));
			PopulateReleaseNotes(updateInfo.ReleaseNotes);

			var installerPath = await DownloadInstaller(updateInfo);

			UpdateStatus(UpdaterStrings.Get("VERIFYING_FILE"));
			// Verification happens before the launcher is stopped, so a bad download never ends a
			// running launcher.
			if (!VerifyMd5(installerPath, updateInfo.Md5))
			{
				throw new Exception(UpdaterStrings.Get("VERIFY_FAILED"));
			}

			UpdateStatus(UpdaterStrings.Get("WAITING_LAUNCHER_EXIT"));
			// Launcher processes must be gone before installing so the installer can replace their
			// files.
			await WaitForLauncherExit();

			UpdateStatus(UpdaterStrings.Get("INSTALLING_UPDATE"));
			await ExecuteInstaller(installerPath);
			TryDeleteInstaller(installerPath);

			UpdateStatus(UpdaterStrings.Get("STARTING_LAUNCHER"));
			StartLauncher();

			Application.Current.Shutdown();
		}
		catch (Exception ex)
		{
			Logger.Error("启动器自更新失败", ex);
			MessageBox.Show(
				UpdaterStrings.Get("UPDATE_FAILED", ex.Message),
				UpdaterStrings.Get("UPDATE_FAILED_TITLE"),
				MessageBoxButton.OK,
				MessageBoxImage.Error);

			if (!_userCanceled)
			{
				StartLauncher();
			}

			Application.Current.Shutdown();
		}
	}

	private void CloseButton_Click(object sender, RoutedEventArgs e)
	{
		// Closing during a download asks for confirmation; any answer other than Yes keeps the
		// window open.
		if (_isDownloading)
		{
			var result = MessageBox.Show(
				UpdaterStrings.Get("CONFIRM_EXIT_DOWNLOADING"),
				UpdaterStrings.Get("CONFIRM_EXIT_TITLE"),
				MessageBoxButton.YesNo,
				MessageBoxImage.Question);

			if (result != MessageBoxResult.Yes)
			{
				return;
			}

			_userCanceled = true;
			_downloader?.CancelDownload();
		}

		Application.Current.Shutdown();
	}

	private bool IsRunningFromTemp()
	{
		// Trailing separators are trimmed on both sides because BaseDirectory usually ends with
		// one, and the comparison ignores case.
		var current = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
		var temp = _tempDir.TrimEnd(Path.DirectorySeparatorChar);
		return current.Equals(temp, StringComparison.OrdinalIgnoreCase);
	}

	private void RelaunchFromTemp()
	{
		Logger.Info($"在临时目录中运行，{_tempDir}");
		Directory.CreateDirectory(_tempDir);

		var sourceDir = AppDomain.CurrentDomain.BaseDirectory;
		// Copies every file under the current base directory recursively, overwriting copies left
		// from earlier runs.
		foreach (var srcPath in Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories))
		{
			var relativePath = Path.GetRelativePath(sourceDir, srcPath);
			var destPath = Path.Combine(_tempDir, relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
			File.Copy(srcPath, destPath, true);
		}

		var tempExe = Path.Combine(_tempDir, UpdaterExeName);
		Logger.Info($"即将启动临时副本: {tempExe} 参数: {ArgInstallDir} \"{sourceDir}\" {ArgLauncherPath} \"{_launcherPath}\" {ArgRemoteConfigUrl} \"{_remoteConfigUrl}\"");

		var psi = new ProcessStartInfo
		{
			FileName = tempExe,
			UseShellExecute = false,
			WorkingDirectory = _tempDir,
			CreateNoWindow = true
		};
		// The original base directory is passed as the install dir, so the copy's
		// ResolveInstallDir points back at it rather than at the temp folder.
		psi.ArgumentList.Add(ArgInstallDir);
		psi.ArgumentList.Add(sourceDir);
		psi.ArgumentList.Add(ArgLauncherPath);
		psi.ArgumentList.Add(_launcherPath);
		// The URL is forwarded only when present; without it the copy logs the missing switch and
		// skips the update.
		if (!string.IsNullOrWhiteSpace(_remoteConfigUrl))
		{
			psi.ArgumentList.Add(ArgRemoteConfigUrl);
			psi.ArgumentList.Add(_remoteConfigUrl);
		}

		// 语言参数透传
		psi.ArgumentList.Add("--lang");
		psi.ArgumentList.Add(UpdaterStrings.CurrentLang);

		try
		{
			// A failed start is only logged, and this instance still shuts down below.
			Process.Start(psi);
		}
		catch (Exception ex)
		{
			Logger.Error("启动临时副本失败: " + tempExe, ex);
		}

		Application.Current.Shutdown();
	}

	/// <summary>
	/// Scans for the switch followed by a value, and the first match wins; a switch that is the
	/// last argument is ignored because the loop stops one short. For example, "--install-dir
	/// C:\Game" returns "C:\Game"; without the switch, the updater's own base directory is used.
	/// </summary>
	private static string ResolveInstallDir()
	{
		var args = Environment.GetCommandLineArgs();
		for (var i = 0; i < args.Length - 1; i++)
		{
			if (args[i].Equals(ArgInstallDir, StringComparison.OrdinalIgnoreCase))
			{
				return args[i + 1];
			}
		}

		return AppDomain.CurrentDomain.BaseDirectory;
	}

	private string ResolveLauncherPath()
	{
		var args = Environment.GetCommandLineArgs();
		for (var i = 0; i < args.Length - 1; i++)
		{
			if (args[i].Equals(ArgLauncherPath, StringComparison.OrdinalIgnoreCase))
			{
				return Path.GetFullPath(args[i + 1]);
			}
		}

		return Path.Combine(_installDir, LauncherExeName);
	}

	private static string? ResolveRemoteConfigUrl()
	{
		var args = Environment.GetCommandLineArgs();
		for (var i = 0; i < args.Length - 1; i++)
		{
			if (args[i].Equals(ArgRemoteConfigUrl, StringComparison.OrdinalIgnoreCase))
			{
				var url = args[i + 1];
				if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
					(uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
					 uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
				{
					return uri.AbsoluteUri;
				}

				Logger.Error("Updater 收到无效的远程版本配置 URL: '" + url + "'");
				return null;
			}
		}

		Logger.Error("Updater 缺少必要参数 " + ArgRemoteConfigUrl + "，无法确定远程版本配置来源。");
		return null;
	}

	private async Task<UpdateInfo?> DownloadUpdateConfig()
	{
		if (string.IsNullOrWhiteSpace(_remoteConfigUrl))
		{
			return null;
		}

		var json = await _httpClient.GetStringNoCacheAsync(_remoteConfigUrl);
		Logger.Info("更新配置: " + json);
		// A JSON literal null deserializes to null and is turned into an exception.
		return JsonSerializer.Deserialize<UpdateInfo>(json) ?? throw new Exception("无法解析更新配置");
	}

	private bool NeedUpdate(UpdateInfo updateInfo)
	{
		var currentVersion = GetCurrentVersion();
		if (string.IsNullOrEmpty(updateInfo?.Version))
		{
			Logger.Warn("更新配置中未包含远程版本号");
			return false;
		}

		try
		{
			return Version.Parse(updateInfo.Version) > currentVersion;
		}
		catch (Exception ex)
		{
			Logger.Error("解析远程版本号失败: '" + updateInfo.Version + "'", ex);
			return false;
		}
	}

	private Version GetCurrentVersion()
	{
		try
		{
			Logger.Info("查询 Launcher 版本，路径: " + _launcherPath);
			if (File.Exists(_launcherPath))
			{
				var info = FileVersionInfo.GetVersionInfo(_launcherPath);
				Logger.Info($"Launcher 文件存在。FileVersion='{info.FileVersion}', ProductVersion='{info.ProductVersion}'");
				var fileVersion = info.FileVersion;
				if (!string.IsNullOrEmpty(fileVersion))
				{
					return new Version(fileVersion);
				}

				var productVersion = info.ProductVersion;
				if (!string.IsNullOrEmpty(productVersion))
				{
					return new Version(productVersion);
				}
			}
			else
			{
				Logger.Warn("Launcher 可执行文件不存在: " + _launcherPath);
			}
		}
		catch (Exception ex)
		{
			Logger.Error("读取 Launcher 版本发生异常", ex);
		}

		return new Version("0.0.0.0");
	}

	private async Task<string> DownloadInstaller(UpdateInfo updateInfo)
	{
		Directory.CreateDirectory(_tempDir);
		// LocalPath excludes the query, so ".../Setup.exe?t=1" gives "Setup.exe".
		var fileName = Path.GetFileName(new Uri(updateInfo.DownloadUrl).LocalPath);
		var installerPath = ResolveInstallerDownloadPath(Path.Combine(_tempDir, fileName));

		UpdateStatus(UpdaterStrings.Get("DOWNLOADING"));
		_lastDownloadedBytes = 0;
		_lastSpeedTime = DateTime.UtcNow;
		_downloadSpeed = 0;
		_isDownloading = true;

		// The download runs on the thread pool, and its outcome reaches this method only through
		// DownloadCompleted and the TaskCompletionSource; the await resumes on the UI thread.
		_downloader = new ResumableDownloader();
		var tcs = new TaskCompletionSource<bool>();

		_downloader.ProgressChanged += OnDownloadProgress;
		_downloader.DownloadCompleted += (success, message) =>
		{
			_isDownloading = false;
			if (success)
			{
				// TrySet calls make a second completion event harmless.
				tcs.TrySetResult(true);
			}
			else
			{
				tcs.TrySetException(new Exception(message));
			}
		};

		_uiRefreshTimer.Start();

		try
		{
			_ = Task.Run(() => _downloader.StartDownloadAsync(updateInfo.DownloadUrl, installerPath));
			await tcs.Task;
		}
		finally
		{
			_uiRefreshTimer.Stop();
			// A last refresh after the timer stops shows the final reported progress.
			RefreshDownloadUi();
		}

		return installerPath;
	}

	/// <summary>
	/// An existing file is opened exclusively to test whether another process holds it. If it is
	/// free, the same path is reused. On an IOException, a new name is built with the process ID
	/// and a UTC timestamp, for example "Setup_&lt;pid&gt;_&lt;timestamp&gt;.exe".
	/// </summary>
	private static string ResolveInstallerDownloadPath(string installerPath)
	{
		if (!File.Exists(installerPath))
		{
			return installerPath;
		}

		try
		{
			using var _ = new FileStream(installerPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			return installerPath;
		}
		catch (IOException ioEx)
		{
			var directory = Path.GetDirectoryName(installerPath);
			var fileName = Path.GetFileNameWithoutExtension(installerPath);
			var extension = Path.GetExtension(installerPath);
			var alternatePath = Path.Combine(
				directory!,
				$"{fileName}_{Environment.ProcessId}_{DateTime.UtcNow:yyyyMMddHHmmssfff}{extension}");

			Logger.Warn(
				$"安装包文件正被占用，保留旧文件并改用新下载路径。OldPath={installerPath}, NewPath={alternatePath}, Error={ioEx.Message}");
			return alternatePath;
		}
	}

	private static void TryDeleteInstaller(string installerPath)
	{
		try
		{
			File.Delete(installerPath);
			Logger.Info("已清理安装包: " + installerPath);
		}
		catch (Exception ex)
		{
			Logger.Warn("清理安装包失败，忽略并继续。Path=" + installerPath + ", Error=" + ex.Message);
		}
	}

	/// <summary>
	/// Only stores the latest values; drawing is left to the UI timer.
	/// </summary>
	private void OnDownloadProgress(long downloaded, long total, double percent)
	{
		lock (_progressLock)
		{
			_latestDownloaded = downloaded;
			_latestTotal = total;
			_latestPercent = percent;
		}
	}

	private void OnUiRefreshTick(object? sender, EventArgs e)
	{
		RefreshDownloadUi();
	}

	/// <summary>
	/// Copies a snapshot under the lock and draws nothing while the total is unknown. For example,
	/// 2,621,440 new bytes over 0.5 s give 5,242,880 B/s, shown as "5.00MB", and 10,485,760 bytes
	/// remaining then shows 00:00:02.
	/// </summary>
	private void RefreshDownloadUi()
	{
		long downloaded;
		long total;
		double percent;

		lock (_progressLock)
		{
			downloaded = _latestDownloaded;
			total = _latestTotal;
			percent = _latestPercent;
		}

		if (total <= 0)
		{
			return;
		}

		var now = DateTime.UtcNow;
		var elapsed = (now - _lastSpeedTime).TotalSeconds;
		if (elapsed > 0)
		{
			_downloadSpeed = (downloaded - _lastDownloadedBytes) / elapsed;
			_lastDownloadedBytes = downloaded;
			_lastSpeedTime = now;
		}

		TextPercent.Text = $"{(int)percent}%";
		DownloadProgress.Value = percent;

		var speedText = FormatBytes((long)Math.Max(0, _downloadSpeed));
		TextDownloadSpeed.Text = UpdaterStrings.Get("DOWNLOAD_SPEED", speedText, FormatBytes(downloaded), FormatBytes(total));

		if (_downloadSpeed > 0 && total > downloaded)
		{
			var remainingSeconds = (total - downloaded) / _downloadSpeed;
			var remainingTime = TimeSpan.FromSeconds(remainingSeconds);
			TextRemainingTime.Text = UpdaterStrings.Get("REMAINING_TIME", $"{remainingTime.Hours:00}:{remainingTime.Minutes:00}:{remainingTime.Seconds:00}");
		}
		else
		{
			TextRemainingTime.Text = UpdaterStrings.Get("REMAINING_TIME_UNKNOWN");
		}
	}

	/// <summary>
	/// ToHexString yields upper-case hex, so the comparison ignores case to accept either form in
	/// the config.
	/// </summary>
	private static bool VerifyMd5(string filePath, string expectedMd5)
	{
		using var stream = File.OpenRead(filePath);
		var hash = Convert.ToHexString(MD5.HashData(stream));
		return hash.Equals(expectedMd5, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Handles only the installer's progress message. Phase 1 shows the percent, 2 marks completion
	/// and 3 a cancellation; other phases change nothing. The message is marked handled.
	/// </summary>
	private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
	{
		if (msg == WM_MY_INSTALL_PROGRESS)
		{
			try
			{
				var percent = wParam.ToInt32();
				var phase = lParam.ToInt32(); // 1=安装中 2=完成 3=取消

				Dispatcher.Invoke(() =>
				{
					if (phase == 1)
					{
						TextPercent.Text = $"{percent}%";
						DownloadProgress.Value = percent;
						TextDownloadSpeed.Text = UpdaterStrings.Get("INSTALLING");
					}
					else if (phase == 2)
					{
						TextPercent.Text = "100%";
						DownloadProgress.Value = 100;
						UpdateStatus(UpdaterStrings.Get("INSTALL_COMPLETE"));
					}
					else if (phase == 3)
					{
						UpdateStatus(UpdaterStrings.Get("INSTALL_CANCELLED"));
					}
				});
			}
			catch (Exception ex)
			{
				Logger.Error("处理安装进度消息失败", ex);
			}

			handled = true;
		}

		return IntPtr.Zero;
	}

	private void BringWindowToFront()
	{
		var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
		if (hwnd == System.IntPtr.Zero) return;

		try
		{
			ShowWindow(hwnd, SW_RESTORE);
		}
		catch { }

		try
		{
			SetForegroundWindow(hwnd);
		}
		catch { }

		// 强制激活（Windows 可能禁止跨进程激活，尝试使用 Activate 和短暂的 Topmost 切换）
		try
		{
			Activate();
			Topmost = true;
			// Topmost is switched off again after 100 ms on the dispatcher, so the window jumps to
			// the front without staying on top.
			_ = Task.Delay(100).ContinueWith(_ => Dispatcher.Invoke(() => Topmost = false));
		}
		catch { }
	}

	/// <summary>
	/// Each matching process is given up to 30 seconds on a pool thread; a timeout or any error
	/// leads to a kill attempt, and every handle is disposed.
	/// </summary>
	private async Task WaitForLauncherExit()
	{
		var processName = Path.GetFileNameWithoutExtension(LauncherExeName);
		var processes = Process.GetProcessesByName(processName);
		foreach (var process in processes)
		{
			try
			{
				// WaitForExit returns false when the 30 seconds run out; the launcher is then ended.
				if (!await Task.Run(() => process.WaitForExit(30000)))
				{
					process.Kill();
				}
			}
			catch
			{
				try
				{
					process.Kill();
				}
				catch
				{
					// 忽略强制结束异常
				}
			}
			finally
			{
				process.Dispose();
			}
		}

		// 给系统一点时间释放文件句柄
		await Task.Delay(1000);
	}

	private async Task ExecuteInstaller(string installerPath)
	{
		try
		{
			// The window handle is passed to the installer as a decimal number so it can post
			// progress messages to this window.
			var notifyHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle.ToInt64();
			var isMsi = installerPath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);

			// With UseShellExecute and the "runas" verb, Windows asks for elevation; if it is
			// refused, Process.Start throws, and the exception is logged and rethrown to
			// MainWindow_Loaded.
			var startInfo = new ProcessStartInfo
			{
				FileName = isMsi ? "msiexec.exe" : installerPath,
				UseShellExecute = true,
				Verb = "runas",
				WorkingDirectory = Path.GetDirectoryName(installerPath) ?? _tempDir
			};

			// MSI packages run through msiexec with no UI; other installers get silent switches
			// plus the notify handle, message ID and target folder.
			if (isMsi)
			{
				startInfo.ArgumentList.Add("/i");
				startInfo.ArgumentList.Add(installerPath);
				startInfo.ArgumentList.Add("/qn");
				startInfo.ArgumentList.Add("/norestart");
			}
			else
			{
				// 传递父窗口句柄和消息 ID，安装程序通过该消息报告进度
				var installTarget = Path.GetDirectoryName(_launcherPath) ?? _installDir;
				startInfo.ArgumentList.Add("/VERYSILENT");
				startInfo.ArgumentList.Add("/NORESTART");
				startInfo.ArgumentList.Add("-notifyHwnd");
				startInfo.ArgumentList.Add(notifyHwnd.ToString());
				startInfo.ArgumentList.Add("-notifyMsg");
				startInfo.ArgumentList.Add(WM_MY_INSTALL_PROGRESS.ToString());
				startInfo.ArgumentList.Add("-autoInstall");
				startInfo.ArgumentList.Add("1"); // 标志启动器启动安装流程
				startInfo.ArgumentList.Add("-installPath");
				startInfo.ArgumentList.Add(installTarget);
			}

			Logger.Info("启动安装程序: " + startInfo.FileName + " " +
				string.Join(" ", startInfo.ArgumentList.Select(a => "\"" + a + "\"")));

			var process = Process.Start(startInfo);
			// A null process gives no wait and no exit-code check.
			if (process != null)
			{
				await Task.Run(process.WaitForExit);

				if (process.ExitCode != 0)
				{
					throw new Exception(UpdaterStrings.Get("INSTALLER_EXIT_CODE", process.ExitCode));
				}
			}
		}
		catch (Exception ex)
		{
			Logger.Error("启动安装程序失败", ex);
			throw;
		}
	}

	private void PopulateReleaseNotes(string? releaseNotes)
	{
		if (string.IsNullOrWhiteSpace(releaseNotes))
		{
			return;
		}

		// 按换行符分割各项修改
		var notes = releaseNotes.Split('\n', StringSplitOptions.RemoveEmptyEntries);
		ReleaseNotesList.ItemsSource = notes;
	}

	private void BtnPause_Click(object sender, RoutedEventArgs e)
	{
		if (_downloader == null || !_isDownloading) return;

		// The button's Tag holds its state: "pause" means a click pauses, and any other value
		// makes the click resume.
		if (BtnPause.Tag as string == "pause")
		{
			_downloader.PauseDownload();
			BtnPause.Content = UpdaterStrings.Get("RESUME");
			BtnPause.Tag = "resume";
			UpdateStatus(UpdaterStrings.Get("DOWNLOAD_PAUSED"));
		}
		else
		{
			_downloader.ResumeDownload();
			BtnPause.Content = UpdaterStrings.Get("PAUSE");
			BtnPause.Tag = "pause";
			UpdateStatus(UpdaterStrings.Get("DOWNLOADING"));
		}
	}

	private void BtnCancel_Click(object sender, RoutedEventArgs e)
	{
		// When nothing is downloading, cancel closes at once without asking.
		if (!_isDownloading)
		{
			Application.Current.Shutdown();
			return;
		}

		var result = MessageBox.Show(
			UpdaterStrings.Get("CONFIRM_CANCEL"),
			UpdaterStrings.Get("CONFIRM_CANCEL_TITLE"),
			MessageBoxButton.YesNo,
			MessageBoxImage.Question);

		if (result != MessageBoxResult.Yes)
		{
			return;
		}

		_userCanceled = true;
		_downloader?.CancelDownload();
		UpdateStatus(UpdaterStrings.Get("UPDATE_CANCELLED"));
		Application.Current.Shutdown();
	}

	private void StartLauncher()
	{
		// A missing launcher file means nothing is started.
		if (!File.Exists(_launcherPath))
		{
			return;
		}

		Process.Start(new ProcessStartInfo
		{
			FileName = _launcherPath,
			UseShellExecute = true,
			WorkingDirectory = Path.GetDirectoryName(_launcherPath) ?? _installDir
		});
	}

	private string GetLauncherPath()
	{
		return _launcherPath;
	}

	private void UpdateStatus(string message)
	{
		TextStatus.Text = message;
		Logger.Info(message);
	}

	/// <summary>
	/// Uses 1024-based units with two decimals; for example, 1023 gives "1023B" and 1536 gives
	/// "1.50KB".
	/// </summary>
	private static string FormatBytes(long bytes)
	{
		const long KB = 1024;
		const long MB = KB * 1024;
		const long GB = MB * 1024;

		return bytes switch
		{
			< KB => $"{bytes}B",
			< MB => $"{bytes / (double)KB:F2}KB",
			< GB => $"{bytes / (double)MB:F2}MB",
			_ => $"{bytes / (double)GB:F2}GB"
		};
	}
}
