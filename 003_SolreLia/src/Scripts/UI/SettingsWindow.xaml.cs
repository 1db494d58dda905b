/*
 * Backs the launcher's settings window. The constructor copies the stored user settings into the
 * controls, and OnClosed writes them back and saves them, so edits persist whenever the window
 * closes. Navigation handlers show one of three panels. Pairs of check boxes undo each other so
 * only one of each pair stays checked. The maintenance actions (validate and repair, version
 * check, migrate) refresh LauncherStateManager first and refuse to run while the game is running
 * or updating. _userSettings is shared by the load, save, repair and migration paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolreLia.Scripts.Config;
using SolreLia.Scripts.Localization;
using SolreLia.Scripts.Log;
using SolreLia.Scripts.Utils;
using SolreLia.Scripts.Update;

namespace SolreLia.Scripts.UI
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Settings object edited by this window. Controls are filled from it on construction and
        /// written back into it on close. It is also updated directly after a successful migration.
        /// </summary>
        private readonly UserSettings _userSettings;

        public SettingsWindow()
        {
            InitializeComponent();
            // Falls back to a default UserSettings when ConfigManager has none, so the rest of the
            // class never checks for null.
            _userSettings = ConfigManager.UserSettings ?? new UserSettings();
            // Must follow InitializeComponent, because the named controls it fills only exist
            // after the XAML is loaded.
            ApplySettingsToUi();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the navigation check state is set here; the panel visibility is not touched by
            // this handler.
            WindowSizingHelper.ApplyWindowSize(this);
            NavPreference.IsChecked = true;
            NavDownload.IsChecked = false;
            NavSelfUpdate.IsChecked = false;
        }

        private void ApplySettingsToUi()
        {
            // The stored code is passed through ResolveLanguageCode before it is matched against
            // the item Tags ("zh-CN", "en"). If nothing matches, no item is selected and the
            // combo box stays empty.
            var lang = LocalizationManager.ResolveLanguageCode(_userSettings.Language);
            foreach (var item in LanguageComboBox.Items)
            {
                if (item is ComboBoxItem comboItem && comboItem.Tag?.ToString() == lang)
                {
                    // Stops at the first item whose Tag matches, so a duplicate Tag further down
                    // is never selected.
                    comboItem.IsSelected = true;
                    break;
                }
            }

            PrefStartOnBoot.IsChecked = _userSettings.StartOnBoot;
            PrefMinimizeToTray.IsChecked = _userSettings.MinimizeToTray;
            PrefExitLauncher.IsChecked = _userSettings.ExitLauncherOnClose;
            PrefShowAfterGameExit.IsChecked = _userSettings.ShowLauncherAfterGameExit;

            // A limit of zero or less shows an empty box. On save, empty text fails int.TryParse
            // and is stored as 0, so 0 survives a load-and-close unchanged.
            DownloadLimitTextBox.Text = _userSettings.DownloadLimitKb > 0 ? _userSettings.DownloadLimitKb.ToString() : "";
            // The two download boxes are set to opposite values so that exactly one starts
            // checked.
            DownloadLimitCheck.IsChecked = _userSettings.UseLimitedDownloadSpeed;
            DownloadUnlimitedCheck.IsChecked = !_userSettings.UseLimitedDownloadSpeed;

            // Path.Exists accepts a file or a directory. A missing or empty setting only changes
            // the displayed text to the launcher's own base directory. SaveSettingsFromUi never
            // reads GameClientPath, so this fallback is not written back.
            if (string.IsNullOrEmpty(_userSettings.GameInstallDirectory) || !Path.Exists(_userSettings.GameInstallDirectory))
            {
                GameClientPath.Text = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                GameClientPath.Text = _userSettings.GameInstallDirectory;
            }

            // Each version label is a localized prefix joined with a version in code.
            // LanguageComboBox_SelectionChanged and RepairClientFilesAsync rebuild the same text.
            Version currentVersion = LauncherUpdateChecker.GetCurrentVersion();
            LauncherVersion.Text = $"{UiText.GetText("TEXT_CURRENT_VERSION")}: {currentVersion}";

            string gameVersion = GameUpdateService.Instance.GetInstalledVersion();
            ClientVersion.Text = UiText.GetText("TEXT_CURRENT_VERSION") + ": " + gameVersion;
        }

        private void SaveSettingsFromUi()
        {
            if (LanguageComboBox.SelectedItem is ComboBoxItem selected)
            {
                // A selected item with no Tag keeps the previously stored language.
                _userSettings.Language = selected.Tag?.ToString() ?? _userSettings.Language;
            }

            // IsChecked is a nullable bool; comparing with true turns both false and null into
            // false.
            _userSettings.StartOnBoot = PrefStartOnBoot.IsChecked == true;
            _userSettings.MinimizeToTray = PrefMinimizeToTray.IsChecked == true;
            _userSettings.ExitLauncherOnClose = PrefExitLauncher.IsChecked == true;
            _userSettings.ShowLauncherAfterGameExit = PrefShowAfterGameExit.IsChecked == true;
            // Only the limit box is read; the unlimited box is kept as its inverse by the check
            // handlers and is not stored.
            _userSettings.UseLimitedDownloadSpeed = DownloadLimitCheck.IsChecked == true;

            // Any text that is not a whole number stores 0. For example "512" stores 512, "abc"
            // stores 0, and "-5" stores -5, which shows as an empty box on the next load because
            // it is not above 0.
            if (int.TryParse(DownloadLimitTextBox.Text, out int limit))
            {
                _userSettings.DownloadLimitKb = limit;
            }
            else
            {
                _userSettings.DownloadLimitKb = 0;
            }

            // The settings object is handed to ConfigManager before SaveUserSettings, so the save
            // writes these values.
            ConfigManager.SetUserSettings(_userSettings);
            ConfigManager.SaveUserSettings();
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing runs OnClosed, which is where the settings are saved.
            Close();
        }

        private void NavPreference_Click(object sender, RoutedEventArgs e)
        {
            // Each navigation handler shows its own panel, collapses the other two and sets all
            // three check states explicitly.
            TabPreference.Visibility = Visibility.Visible;
            TabDownload.Visibility = Visibility.Collapsed;
            TabSelfUpdate.Visibility = Visibility.Collapsed;
            NavPreference.IsChecked = true;
            NavDownload.IsChecked = false;
            NavSelfUpdate.IsChecked = false;
        }

        private void NavDownload_Click(object sender, RoutedEventArgs e)
        {
            TabPreference.Visibility = Visibility.Collapsed;
            TabDownload.Visibility = Visibility.Visible;
            TabSelfUpdate.Visibility = Visibility.Collapsed;
            NavPreference.IsChecked = false;
            NavDownload.IsChecked = true;
            NavSelfUpdate.IsChecked = false;
        }

        private void NavSelfUpdate_Click(object sender, RoutedEventArgs e)
        {
            TabPreference.Visibility = Visibility.Collapsed;
            TabDownload.Visibility = Visibility.Collapsed;
            TabSelfUpdate.Visibility = Visibility.Visible;
            NavPreference.IsChecked = false;
            NavDownload.IsChecked = false;
            NavSelfUpdate.IsChecked = true;
        }

        private void DownloadUnlimitedCheck_Checked(object sender, RoutedEventArgs e)
        {
            DownloadLimitTextBox.IsEnabled = false;
            // Unchecking the limit box runs DownloadLimitCheck_Unchecked. That handler sets this
            // box to true again, which is no change, so the chain ends with the text box disabled.
            DownloadLimitCheck.IsChecked = false;
        }

        private void DownloadUnlimitedCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking one download box checks the other, so the pair is never left with both
            // cleared.
            DownloadLimitCheck.IsChecked = true;
            DownloadLimitTextBox.IsEnabled = true;
        }

        private void DownloadLimitCheck_Checked(object sender, RoutedEventArgs e)
        {
            DownloadLimitTextBox.IsEnabled = true;
            DownloadUnlimitedCheck.IsChecked = false;
            // Moves the caret into the limit box so a value can be typed right away.
            DownloadLimitTextBox.Focus();
        }

        private void DownloadLimitCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            DownloadUnlimitedCheck.IsChecked = true;
            DownloadLimitTextBox.IsEnabled = false;
        }

        private void PrefMinimizeToTray_Checked(object sender, RoutedEventArgs e)
        {
            // Tray minimising and exit-on-close use the same toggling pattern as the download
            // pair. Checking one clears the other, and clearing one checks the other.
            PrefExitLauncher.IsChecked = false;
        }

        private void PrefMinimizeToTray_Unchecked(object sender, RoutedEventArgs e)
        {
            PrefExitLauncher.IsChecked = true;
        }

        private void PrefExitLauncher_Checked(object sender, RoutedEventArgs e)
        {
            PrefMinimizeToTray.IsChecked = false;
        }

        private void PrefExitLauncher_Unchecked(object sender, RoutedEventArgs e)
        {
            PrefMinimizeToTray.IsChecked = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Saving happens before base.OnClosed, on every close path. This includes the Close
            // calls made just before an update is handed to the main window.
            SaveSettingsFromUi();
            base.OnClosed(e);
        }

        private void ButtonUpdateLauncher_Click(object sender, RoutedEventArgs e)
        {
            // The returned task is discarded so the click handler returns at once while the check
            // runs.
            _ = CheckLauncherVersion();
        }

        private static async System.Threading.Tasks.Task CheckLauncherVersion()
        {
            // A true result means the update check has asked for the current process to exit.
            var willExit = await LauncherUpdateChecker.CheckAndLaunchUpdaterAsync();
            if (willExit)
            {
                Logger.Info("Launcher 自更新检查要求退出当前进程");
                Application.Current.Shutdown();
            }
            else
            {
                // When no exit is requested, the up-to-date message is shown.
                CustomMessageBox.Show(UiText.GetText("TEXT_LAUNCHER_UP_TO_DATE"), UiText.GetText("TEXT_TIPS"));
            }
        }

        private void ButtonExploreGameClientPath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = GameClientPath.Text;
                // This uses Directory.Exists, while loading used Path.Exists. Text naming a file
                // therefore opens the launcher's base directory instead.
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                {
                    path = AppDomain.CurrentDomain.BaseDirectory;
                }
                // With UseShellExecute and the "open" verb, the shell opens the folder. A failure
                // is only logged, and no message is shown.
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open game client directory", ex);
            }
        }

        private void ButtonLocateClient_Click(object sender, RoutedEventArgs e)
        {
            _ = LocateClientFilesAsync();
        }

        private async System.Threading.Tasks.Task LocateClientFilesAsync()
        {
            // The button stays disabled for the whole run. The finally block re-enables it,
            // including after the early returns for a running or updating game.
            ButtonLocateClient.IsEnabled = false;
            try
            {
                var stateManager = LauncherStateManager.Instance;
                // UpdateState is called before CurrentState is read, so the guard sees the present
                // state.
                stateManager.UpdateState();
                var state = stateManager.CurrentState;
                if (state == LauncherState.GameRunning)
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_GAME_RUNNING_CANNOT_VALIDATE"), UiText.GetText("TEXT_TIPS"));
                    return;
                }
                if (state == LauncherState.GameUpdating)
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_GAME_UPDATING_CANNOT_VALIDATE"), UiText.GetText("TEXT_TIPS"));
                    return;
                }

                await ValidateClientFilesAsync();
            }
            catch (Exception ex)
            {
                Logger.Error("ButtonLocateClient_Click failed", ex);
                // The message box call is wrapped too, so a failure while reporting the error
                // cannot leave the handler.
                try { CustomMessageBox.Show(ex.Message, UiText.GetText("TEXT_ERROR")); } catch { }
            }
            finally
            {
                ButtonLocateClient.IsEnabled = true;
            }
        }

        private async System.Threading.Tasks.Task ValidateClientFilesAsync()
        {
            var blocking = BlockingWindow.CreateAndShow(
                UiText.GetText("TEXT_VALIDATING_CLIENT_FILES"),
                showCancelButton: false,
                delayMilliseconds: 500);
            bool isValid = false;
            try
            {
                // An exception here is logged and leaves isValid false, so it is handled like
                // invalid files.
                isValid = await GameUpdateService.Instance.ValidateInstallAsync();
            }
            catch (Exception ex)
            {
                Logger.Error("Error validating client files", ex);
            }
            finally
            {
                // The blocking window is removed in finally, before any result message box opens.
                BlockingWindow.HideAndDispose(blocking);
            }

            if (isValid)
            {
                CustomMessageBox.Show(UiText.GetText("TEXT_CLIENT_FILES_VALID"), UiText.GetText("TEXT_TIPS"));
            }
            else
            {
                await HandleInvalidClientFiles();
            }
        }

        /// <summary>
        /// Decides between updating and repairing invalid files. If the install is not the newest,
        /// the user is offered a full update through the main window; otherwise they are offered a
        /// repair. A failed update check leaves isNewest false and so takes the update path.
        /// </summary>
        private async System.Threading.Tasks.Task HandleInvalidClientFiles()
        {
            bool isNewest = false;
            var blocking = BlockingWindow.CreateAndShow(
                UiText.GetText("TEXT_CHECKING_FOR_UPDATES"),
                showCancelButton: false,
                delayMilliseconds: 500);
            try
            {
                isNewest = await CheckForNewVersionAsync();
            }
            catch (Exception ex)
            {
                Logger.Error("Error checking for updates", ex);
            }
            finally
            {
                BlockingWindow.HideAndDispose(blocking);
            }

            if (!isNewest)
            {
                if (CustomMessageBox.Show(UiText.GetText("TEXT_NEW_VERSION_AVAILABLE_UPDATE"), UiText.GetText("TEXT_TIPS"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Closing first runs OnClosed and saves the settings. The update is then
                    // started on the main window, if it is a MainWindow.
                    Close();
                    if (Application.Current.MainWindow is MainWindow mainWindow)
                    {
                        mainWindow.TriggerCheckAndUpdate();
                    }
                }
            }
            else
            {
                if (CustomMessageBox.Show(UiText.GetText("TEXT_CLIENT_FILES_INVALID_REPAIR"), UiText.GetText("TEXT_TIPS"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    await RepairClientFilesAsync();
                }
            }
        }

        /// <summary>
        /// Thin wrapper around CheckForUpdatesAsync. Both callers treat true as "already on the
        /// newest version".
        /// </summary>
        private async System.Threading.Tasks.Task<bool> CheckForNewVersionAsync()
        {
            return await GameUpdateService.Instance.CheckForUpdatesAsync();
        }

        private async System.Threading.Tasks.Task RepairClientFilesAsync()
        {
            var blocking = BlockingWindow.CreateAndShow(
                UiText.GetText("TEXT_REPAIRING_CLIENT_FILES"),
                showCancelButton: false,
                delayMilliseconds: 500);
            bool success = false;
            try
            {
                // Uses the speed limit held in _userSettings. Unsaved edits in the download panel
                // are not yet in it, because they are only copied over on close.
                GameUpdateService.Instance.DownloadLimitKbPerSec = _userSettings.GetDownloadSpeed();
                success = await GameUpdateService.Instance.RepairAsync();
            }
            catch (Exception ex)
            {
                Logger.Error("Error repairing client files", ex);
            }
            finally
            {
                BlockingWindow.HideAndDispose(blocking);
            }

            // The result is reported after the blocking window is gone. A thrown exception leaves
            // success false and shows the failure text.
            CustomMessageBox.Show(
                success ? UiText.GetText("TEXT_REPAIR_SUCCESS") : UiText.GetText("TEXT_REPAIR_FAILED"),
                UiText.GetText("TEXT_TIPS"));

            if (success)
            {
                // Only a successful repair refreshes the client version label.
                string version = GameUpdateService.Instance.GetInstalledVersion();
                ClientVersion.Text = UiText.GetText("TEXT_CURRENT_VERSION") + ": " + version;
            }
        }

        private void ButtonLauncherLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The launcher log folder sits under the application base directory. It is created
                // when missing so the shell always has a folder to open.
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                Process.Start(new ProcessStartInfo
                {
                    FileName = logPath,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open log directory", ex);
            }
        }

        private void ButtonCheckClient_Click(object sender, RoutedEventArgs e)
        {
            _ = CheckClientVersionAsync();
        }

        private async System.Threading.Tasks.Task CheckClientVersionAsync()
        {
            // Same guard pattern as LocateClientFilesAsync. Here an exception from the update
            // check is not caught inside; it reaches the outer catch, which shows its message.
            ButtonCheckClient.IsEnabled = false;
            try
            {
                var stateManager = LauncherStateManager.Instance;
                stateManager.UpdateState();
                var state = stateManager.CurrentState;
                if (state == LauncherState.GameRunning)
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_GAME_RUNNING_CANNOT_VALIDATE"), UiText.GetText("TEXT_TIPS"));
                    return;
                }
                if (state == LauncherState.GameUpdating)
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_GAME_UPDATING_CANNOT_VALIDATE"), UiText.GetText("TEXT_TIPS"));
                    return;
                }

                var blocking = BlockingWindow.CreateAndShow(
                    UiText.GetText("TEXT_CHECKING_FOR_UPDATES"),
                    showCancelButton: false,
                    delayMilliseconds: 500);
                bool isNewest;
                // This try/finally only makes sure the blocking window closes. The exception still
                // propagates to the outer catch.
                try
                {
                    isNewest = await CheckForNewVersionAsync();
                }
                finally
                {
                    BlockingWindow.HideAndDispose(blocking);
                }

                if (isNewest)
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_LAUNCHER_UP_TO_DATE"), UiText.GetText("TEXT_TIPS"));
                }
                else
                {
                    if (CustomMessageBox.Show(UiText.GetText("TEXT_NEW_VERSION_AVAILABLE_UPDATE"), UiText.GetText("TEXT_TIPS"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        // As in HandleInvalidClientFiles, the window closes and saves before the
                        // main window starts the update.
                        Close();
                        if (Application.Current.MainWindow is MainWindow mainWindow)
                        {
                            mainWindow.TriggerCheckAndUpdate();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("CheckClientVersionAsync failed", ex);
                CustomMessageBox.Show(ex.Message, UiText.GetText("TEXT_ERROR"));
            }
            finally
            {
                ButtonCheckClient.IsEnabled = true;
            }
        }

        private void ButtonGameLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The stored install directory is used rather than the displayed path. A missing
                // or empty one falls back to the launcher base directory.
                string path = _userSettings.GameInstallDirectory;
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                {
                    path = AppDomain.CurrentDomain.BaseDirectory;
                }
                // Game logs are looked up under PeldaRo\Binaries\Win64 inside the install
                // directory. If that folder does not exist, the user is shown the path that was
                // tried.
                string logDir = Path.Combine(path, "PeldaRo", "Binaries", "Win64");
                if (!Directory.Exists(logDir))
                {
                    // The attempted path is appended on its own line so the user can see where the
                    // logs were looked for.
                    CustomMessageBox.Show(UiText.GetText("TEXT_LOG_DIR_NOT_FOUND") + "\n" + logDir, UiText.GetText("TEXT_TIPS"));
                    return;
                }
                Process.Start(new ProcessStartInfo
                {
                    FileName = logDir,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open game log directory", ex);
            }
        }

        private void UserAgreement_Click(object sender, MouseButtonEventArgs e)
        {
            // The selector uses ?., so a missing launcher config gives a null URL and just logs a
            // warning.
            OpenConfigUrl(cfg => cfg?.UserAgreementUrl);
        }

        private void PrivacyPolicy_Click(object sender, MouseButtonEventArgs e)
        {
            OpenConfigUrl(cfg => cfg?.PrivacyPolicyUrl);
        }

        /// <summary>
        /// Reads the current launcher config, picks one URL from it with the selector and opens it
        /// through the shell with the default handler. An empty or whitespace URL is logged and
        /// nothing opens. A failure to start is only logged.
        /// </summary>
        private static void OpenConfigUrl(Func<LauncherConfig?, string?> urlSelector)
        {
            try
            {
                var config = ConfigManager.Config;
                string? url = urlSelector(config);
                if (string.IsNullOrWhiteSpace(url))
                {
                    Logger.Warn("URL not configured");
                    return;
                }
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open URL", ex);
            }
        }

        private void ButtonMigrateClient_Click(object sender, RoutedEventArgs e)
        {
            _ = MigrateClientAsync();
        }

        /// <summary>
        /// Runs a chain of checks, each of which returns early with a message: game state, folder
        /// choice, presence of client files, same or nested target, free space, and user
        /// confirmation. Only then does the copy start. The button is re-enabled in finally on
        /// every path.
        /// </summary>
        private async System.Threading.Tasks.Task MigrateClientAsync()
        {
            ButtonMigrateClient.IsEnabled = false;
            try
            {
                var stateManager = LauncherStateManager.Instance;
                stateManager.UpdateState();
                var state = stateManager.CurrentState;
                if (state == LauncherState.GameRunning)
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_GAME_RUNNING_CANNOT_MIGRATE"), UiText.GetText("TEXT_TIPS"));
                    return;
                }
                if (state == LauncherState.GameUpdating)
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_GAME_UPDATING_CANNOT_MIGRATE"), UiText.GetText("TEXT_TIPS"));
                    return;
                }

                // The WinForms folder dialog is disposed when the method leaves this scope.
                using var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = UiText.GetText("TEXT_MIGRATE_SELECT_FOLDER"),
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true
                };

                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                string targetDir = dialog.SelectedPath;
                // The source is the effective game directory reported by the service, not the text
                // shown in GameClientPath.
                string sourceDir = GameMigrationService.GetEffectiveGameDirectory();

                if (!GameMigrationService.HasGameClientFiles(sourceDir))
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_ERROR_APPLICATION_NOT_FOUND"), UiText.GetText("TEXT_TIPS"));
                    return;
                }

                // A target equal to the source, or a target inside the source, is refused with the
                // same message.
                if (GameMigrationService.IsSameDirectory(sourceDir, targetDir))
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_MIGRATE_SAME_DIR"), UiText.GetText("TEXT_TIPS"));
                    return;
                }

                if (GameMigrationService.IsSubDirectoryOf(targetDir, sourceDir))
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_MIGRATE_SAME_DIR"), UiText.GetText("TEXT_TIPS"));
                    return;
                }

                long sourceSize = GameMigrationService.EstimateSourceSize(sourceDir);
                long freeSpace = GameMigrationService.GetAvailableFreeSpace(targetDir);
                // The target must have at least the estimated source size free. For example, 50 GB
                // of source and 40 GB free is refused, while equal values pass.
                if (freeSpace < sourceSize)
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_MIGRATE_INSUFFICIENT_SPACE"), UiText.GetText("TEXT_TIPS"));
                    return;
                }

                // The chosen target folder is inserted into the localized confirmation text
                // through string.Format.
                var confirm = CustomMessageBox.Show(
                    string.Format(UiText.GetText("TEXT_MIGRATE_CONFIRM"), targetDir),
                    UiText.GetText("TEXT_CONFIRM"),
                    MessageBoxButton.OKCancel);
                if (confirm != MessageBoxResult.OK)
                    return;

                // The migrating flag is set only after confirmation, so a cancelled dialog never
                // sets it. The finally block below clears it even when MigrateAsync throws.
                LauncherStateManager.Instance.SetMigrating(true);

                var blocking = BlockingWindow.CreateAndShow(
                    UiText.GetText("TEXT_MIGRATING_GAME"),
                    showCancelButton: false,
                    delayMilliseconds: 500);

                bool success;
                try
                {
                    // An exception here passes through the finally block and reaches the outer
                    // catch, which shows the failure message.
                    success = await GameMigrationService.MigrateAsync(sourceDir, targetDir);
                }
                finally
                {
                    BlockingWindow.HideAndDispose(blocking);
                    LauncherStateManager.Instance.SetMigrating(false);
                }

                if (success)
                {
                    // The new directory is saved right away instead of waiting for close, and the
                    // displayed path is updated to match.
                    _userSettings.GameInstallDirectory = targetDir;
                    ConfigManager.SetUserSettings(_userSettings);
                    ConfigManager.SaveUserSettings();
                    GameClientPath.Text = targetDir;

                    // Removing the source files runs on the thread pool and is not awaited. The
                    // success message appears without waiting for the cleanup to finish.
                    _ = System.Threading.Tasks.Task.Run(() =>
                    {
                        GameMigrationService.CleanupSourceGameFiles(sourceDir);
                    });

                    CustomMessageBox.Show(UiText.GetText("TEXT_MIGRATE_SUCCESS"), UiText.GetText("TEXT_TIPS"));
                }
                else
                {
                    CustomMessageBox.Show(UiText.GetText("TEXT_MIGRATE_FAILED"), UiText.GetText("TEXT_ERROR"));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("MigrateClientAsync failed", ex);
                CustomMessageBox.Show(UiText.GetText("TEXT_MIGRATE_FAILED"), UiText.GetText("TEXT_ERROR"));
            }
            finally
            {
                ButtonMigrateClient.IsEnabled = true;
            }
        }

        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items that are not ComboBoxItems, or have an empty Tag, are ignored.
            if (LanguageComboBox.SelectedItem is not ComboBoxItem selected)
                return;

            var langCode = selected.Tag?.ToString();
            if (string.IsNullOrEmpty(langCode))
                return;

            // The language changes immediately. The stored setting is only written when the window
            // closes and SaveSettingsFromUi copies the Tag.
            LocalizationManager.Instance.SwitchLanguage(langCode);

            // The version labels are plain strings built in code, so they are rebuilt here to pick
            // up the new language's prefix.
            var currentVersion = LauncherUpdateChecker.GetCurrentVersion();
            LauncherVersion.Text = $"{UiText.GetText("TEXT_CURRENT_VERSION")}: {currentVersion}";

            var gameVersion = GameUpdateService.Instance.GetInstalledVersion();
            ClientVersion.Text = UiText.GetText("TEXT_CURRENT_VERSION") + ": " + gameVersion;
        }
    }
}
