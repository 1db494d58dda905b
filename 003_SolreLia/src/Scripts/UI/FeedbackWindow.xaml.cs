/*
 * Runs a feedback dialog in which a player picks a category, writes a description and may attach
 * up to three images or videos, then sends it all to the configured feedback server. Submit stays
 * disabled until a real category is chosen, the trimmed description is not empty and the weekly
 * quota has room. On submit, attachments are uploaded one by one to collect hashes, a log bundle
 * is uploaded with its failures ignored, and then the feedback record is sent with both hash
 * lists. The _isSubmitting flag locks the window's handlers until that async work finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolreLia.Scripts.Config;
using SolreLia.Scripts.Feedback;
using SolreLia.Scripts.Localization;
using SolreLia.Scripts.Log;
using SolreLia.Scripts.Utils;

namespace SolreLia.Scripts.UI;

public partial class FeedbackWindow : Window
{
    /// <summary>
    /// Matched case-insensitively against Path.GetExtension output, which includes the leading dot,
    /// so "SHOT.PNG" counts as an image.
    /// </summary>
    private static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png" };

    private static readonly HashSet<string> VideoExts = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4" };

    private const int MaxAttachments = 3;
    /// <summary>
    /// 10 MiB is 10,485,760 bytes; ValidateFile rejects only sizes above this, so a file of exactly
    /// this size passes.
    /// </summary>
    private const long MaxImageBytes = 10 * 1024 * 1024;
    private const long MaxVideoBytes = 100 * 1024 * 1024;
    /// <summary>
    /// Compared with the trimmed description, so any text that is not all whitespace is long
    /// enough.
    /// </summary>
    private const int MinDescriptionLen = 1;

    /// <summary>
    /// Full paths from the last successful pick; each pick replaces the list instead of adding to
    /// it.
    /// </summary>
    private readonly List<string> _selectedAttachments = new();
    private bool _isSubmitting = false;

    public FeedbackWindow()
    {
        InitializeComponent();

        // 功能开关检查：如果未启用，直接关闭窗口
        if (ConfigManager.Config?.EnablePlayerFeedback != true)
        {
            // Closing is put off until Loaded, so the window is shut after it appears; returning
            // here also skips setting up the controls.
            Loaded += (_, _) => Close();
            return;
        }

        PopulateCategories();
        UpdateRemainingText();
        UpdateSubmitEnabled();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        WindowSizingHelper.ApplyWindowSize(this);
    }

    private void PopulateCategories()
    {
        // The placeholder added next has Tag 0, the same value GetSelectedCategoryId returns when
        // nothing usable is selected, so 0 always means no category.
        CategoryCombo.Items.Clear();
        // 首项为提示文本
        CategoryCombo.Items.Add(new ComboBoxItem
        {
            Content = L("UI_FEEDBACK_CATEGORY_NONE"),
            Tag = 0,
            IsSelected = true,
        });
        // Each enum member's numeric value becomes its Tag, which ButtonSubmit_Click casts back to
        // FeedbackCategory; a member with value 0 would look the same as the placeholder.
        foreach (var category in Enum.GetValues<FeedbackCategory>())
        {
            CategoryCombo.Items.Add(new ComboBoxItem
            {
                Content = FeedbackCategoryNames.GetLocalizedName(category),
                Tag = (int)category,
            });
        }
        // Subscribed after the items are added, so building the list fires no handler; the
        // constructor calls UpdateSubmitEnabled itself.
        CategoryCombo.SelectionChanged += (_, _) => UpdateSubmitEnabled();
    }

    private static string L(string key) => LocalizationManager.Instance.GetText(key);
    /// <summary>
    /// Fills a localized template, e.g. a {0} template with MaxAttachments shows 3.
    /// </summary>
    private static string LF(string key, params object[] args) =>
        string.Format(LocalizationManager.Instance.GetText(key), args);

    private void UpdateRemainingText()
    {
        RemainingText.Text = FeedbackWeeklyLimit.GetRemainingThisWeek().ToString();
    }

    private int GetSelectedCategoryId()
    {
        if (CategoryCombo.SelectedItem is ComboBoxItem item && item.Tag is int id)
            return id;
        return 0;
    }

    private void DescriptionBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The counter shows the raw length, whitespace included, while the submit check uses the
        // trimmed length.
        CharCounter.Text = string.Format(
            LocalizationManager.Instance.GetText("UI_FEEDBACK_CHAR_LIMIT"),
            DescriptionBox.Text.Length);
        UpdateSubmitEnabled();
    }

    private void UpdateSubmitEnabled()
    {
        // The quota is read fresh on each call, so after a submit the finally block sees the
        // consumed count.
        var isEnabled = !_isSubmitting
            && GetSelectedCategoryId() != 0
            && DescriptionBox.Text.Trim().Length >= MinDescriptionLen
            && FeedbackWeeklyLimit.GetRemainingThisWeek() > 0;
        ButtonSubmit.IsEnabled = isEnabled;
        ButtonSubmit.Opacity = isEnabled ? 1d : 0.5d;
    }

    private void ButtonPickAttachments_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = L("UI_FEEDBACK_FILE_FILTER"),
        };

        // ShowDialog returns null or false on cancel, and the previous selection is then kept.
        if (dialog.ShowDialog(this) != true)
            return;

        var selected = dialog.FileNames.ToList();
        // Extra files are cut rather than rejected: picking 5 keeps the first 3 in dialog order
        // and leaves this error on screen.
        if (selected.Count > MaxAttachments)
        {
            ShowStatus(LF("UI_FEEDBACK_MAX_ATTACHMENTS", MaxAttachments), isError: true);
            selected = selected.Take(MaxAttachments).ToList();
        }

        // 校验每个文件类型与大小
        foreach (var path in selected)
        {
            // The first invalid file aborts the whole pick before the list is cleared, so the
            // previous attachments stay.
            var (ok, reason) = ValidateFile(path);
            if (!ok)
            {
                ShowStatus(reason, isError: true);
                return;
            }
        }

        _selectedAttachments.Clear();
        _selectedAttachments.AddRange(selected);
        RefreshAttachmentSummary();
        // The max-attachments error above stays shown when files were dropped.
        if (selected.Count == dialog.FileNames.Length)
            ShowStatus(string.Empty);
    }

    /// <summary>
    /// The extension picks the limit, e.g. a 12 MB .png fails the image limit while a 12 MB .mp4
    /// passes.
    /// </summary>
    private static (bool ok, string reason) ValidateFile(string path)
    {
        // Checked before FileInfo.Length, which throws for a missing file.
        if (!File.Exists(path))
            return (false, string.Format(LocalizationManager.Instance.GetText("UI_FEEDBACK_FILE_NOT_FOUND"), path));

        var ext = Path.GetExtension(path);
        var size = new FileInfo(path).Length;

        if (ImageExts.Contains(ext))
        {
            if (size > MaxImageBytes)
                return (false, string.Format(
                    LocalizationManager.Instance.GetText("UI_FEEDBACK_IMAGE_TOO_LARGE"),
                    Path.GetFileName(path)));
            return (true, string.Empty);
        }

        if (VideoExts.Contains(ext))
        {
            if (size > MaxVideoBytes)
                return (false, string.Format(
                    LocalizationManager.Instance.GetText("UI_FEEDBACK_VIDEO_TOO_LARGE"),
                    Path.GetFileName(path)));
            return (true, string.Empty);
        }

        // Any other extension, or none at all, is rejected.
        return (false, string.Format(
            LocalizationManager.Instance.GetText("UI_FEEDBACK_UNSUPPORTED_FILE"),
            Path.GetFileName(path)));
    }

    private void RefreshAttachmentSummary()
    {
        if (_selectedAttachments.Count == 0)
        {
            AttachmentSummary.Text = L("UI_FEEDBACK_NO_ATTACHMENT");
            ButtonClearAttachments.Visibility = Visibility.Collapsed;
            return;
        }

        AttachmentSummary.Text = string.Join(", ",
            _selectedAttachments.Select(Path.GetFileName));
        ButtonClearAttachments.Visibility = Visibility.Visible;
    }

    private void ButtonClearAttachments_Click(object sender, RoutedEventArgs e)
    {
        // Refused during a submit because the upload loop reads _selectedAttachments by index
        // across awaits.
        if (_isSubmitting) return;
        _selectedAttachments.Clear();
        RefreshAttachmentSummary();
    }

    private void ButtonClose_Click(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting) return;
        Close();
    }

    private void ButtonCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting) return;
        Close();
    }

    /// <summary>
    /// The network work is wrapped in try/catch/finally, so a failure becomes a status message and
    /// the controls are always unlocked again.
    /// </summary>
    private async void ButtonSubmit_Click(object sender, RoutedEventArgs e)
    {
        if (_isSubmitting) return;

        var categoryId = GetSelectedCategoryId();
        var description = DescriptionBox.Text.Trim();

        if (categoryId == 0)
        {
            ShowStatus(L("UI_FEEDBACK_PLEASE_SELECT_CATEGORY"), isError: true);
            return;
        }
        if (description.Length < MinDescriptionLen)
        {
            ShowStatus(L("UI_FEEDBACK_PLEASE_SELECT_CATEGORY"), isError: true);
            return;
        }

        // The server URL is not part of UpdateSubmitEnabled, so a missing URL only shows up here,
        // after clicking.
        var serverUrl = ConfigManager.Config?.FeedbackServerUrl;
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            ShowStatus(L("UI_FEEDBACK_NO_SERVER_URL"), isError: true);
            return;
        }

        if (FeedbackWeeklyLimit.GetRemainingThisWeek() <= 0)
        {
            ShowStatus(L("UI_FEEDBACK_WEEKLY_LIMIT_REACHED"), isError: true);
            return;
        }

        // From here until the finally block, close, cancel, picking, clearing and a second submit
        // are all refused, so the attachment list and the window stay put while awaits run.
        _isSubmitting = true;
        // The close and clear buttons stay enabled and rely on the _isSubmitting guard instead.
        ButtonSubmit.IsEnabled = false;
        ButtonCancel.IsEnabled = false;
        ButtonPickAttachments.IsEnabled = false;

        ShowStatus(L("UI_FEEDBACK_SUBMITTING"));

        try
        {
            var service = new FeedbackService(serverUrl);

            // 1) 上传所有附件，获取 hash 列表
            var hashes = new List<string>();
            // Uploads run in selection order, so the hashes line up with the attachments; one
            // failed upload throws to the catch and nothing is submitted.
            for (var i = 0; i < _selectedAttachments.Count; i++)
            {
                ShowStatus(LF("UI_FEEDBACK_UPLOADING_ATTACHMENT", i + 1, _selectedAttachments.Count));
                var hash = await service.UploadAttachmentAsync(_selectedAttachments[i]);
                hashes.Add(hash);
            }

            // 2) 打包日志并上传（静默失败）
            var kips = await TryUploadLogsAsync(service);

            // 3) 提交反馈
            ShowStatus(L("UI_FEEDBACK_SUBMITTING_FEEDBACK"));
            // An unknown launcher version is sent as an empty string.
            var launcherVersion = LauncherUpdateChecker.GetCurrentVersion()?.ToString() ?? string.Empty;
            var score = await service.SubmitAsync(
                category: (FeedbackCategory)categoryId,
                description: description,
                playerId: MachineId.Get(),
                clientVersion: launcherVersion,
                platform: "Windows",
                attachmentHashes: hashes,
                logHashes: kips);

            // Consumed only after SubmitAsync returns, so a failed submit leaves the weekly count
            // unchanged.
            FeedbackWeeklyLimit.TryConsume();
            Logger.Info($"Feedback submitted, id={score}");

            CustomMessageBox.Show(
                L("UI_FEEDBACK_SUBMIT_SUCCESS"),
                L("UI_FEEDBACK_TITLE"),
                buttons: MessageBoxButton.OK,
                owner: this);

            Close();
        }
        catch (Exception ex)
        {
            Logger.Error("Submit feedback failed", ex);
            // On failure the window stays open with the attachments kept, so the user can retry.
            ShowStatus(LF("UI_FEEDBACK_SUBMIT_FAILED", ex.Message), isError: true);
        }
        finally
        {
            // Runs after Close on success as well; on failure it restores the controls and
            // refreshes the remaining count.
            _isSubmitting = false;
            ButtonCancel.IsEnabled = true;
            ButtonPickAttachments.IsEnabled = true;
            UpdateRemainingText();
            UpdateSubmitEnabled();
        }
    }

    /// <summary>
    /// 打包日志并上传，返回成功上传的 hash 列表（失败时返回空，不影响反馈提交）。
    /// </summary>
    private static async Task<IReadOnlyList<string>> TryUploadLogsAsync(FeedbackService service)
    {
        // Declared outside the try so the finally block can delete the bundle even when its upload
        // throws.
        string? zipPath = null;
        try
        {
            // Packaging runs on a thread-pool thread; a null or empty path means no bundle, and an
            // empty list is returned.
            zipPath = await Task.Run(FeedbackLogPackager.TryCreateLogBundle);
            if (string.IsNullOrEmpty(zipPath))
                return Array.Empty<string>();

            var hash = await service.UploadLogAsync(zipPath);
            return new[] { hash };
        }
        catch (Exception ex)
        {
            Logger.Warn("Silent log upload failed (ignored): " + ex.Message);
            return Array.Empty<string>();
        }
        finally
        {
            // Removes the temporary bundle whether its upload succeeded or threw.
            if (!string.IsNullOrEmpty(zipPath))
                FeedbackLogPackager.SafeDelete(zipPath);
        }
    }

    private void ShowStatus(string message, bool isError = false)
    {
        StatusText.Text = message;
        // Errors are shown in IndianRed; other messages get a new brush for the colour C7 BA 8D on
        // each call.
        StatusText.Foreground = isError
            ? System.Windows.Media.Brushes.IndianRed
            : new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xC7, 0xBA, 0x8D));
    }
}
