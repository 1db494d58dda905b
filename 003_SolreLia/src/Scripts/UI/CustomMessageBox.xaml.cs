/*
 * A modal message box that replaces the standard one with a localized window and returns a
 * MessageBoxResult. Every public Show overload goes through ShowCore, the only caller of the
 * private constructor, which builds the dialog, picks an owner, blocks in ShowDialog and then
 * reads the stored result. The constructor resolves the title and lets ConfigureButtons map the
 * requested button set onto two buttons, recording which result the cancel path and the default
 * path yield. A button click, the close button, Escape or any other close each leave a result in
 * _result before ShowCore returns.
 */
using SolreLia.Scripts.Localization;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolreLia.Scripts.UI
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// None until the user acts; OnClosed turns a value that is still None into _defaultResult,
        /// so ShowCore does not return None.
        /// </summary>
        private MessageBoxResult _result = MessageBoxResult.None;
        /// <summary>
        /// True only when a shown button is marked IsCancel; decides whether Escape yields
        /// _cancelResult or _defaultResult.
        /// </summary>
        private bool _hasCancelButton;

        /// <summary>
        /// 图标解析器，由外部注入。
        /// </summary>
        public static Func<MessageBoxImage, ImageSource?>? IconResolver { get; set; }

        private MessageBoxResult _defaultResult = MessageBoxResult.OK;
        private MessageBoxResult _cancelResult = MessageBoxResult.Cancel;

        /// <summary>
        /// A blank or whitespace title falls back to the main window's title and then to the fixed
        /// name; the same text fills both the window title and the in-window title text.
        /// </summary>
        private CustomMessageBox(string message, string title, MessageBoxButton buttons)
        {
            InitializeComponent();

            // 设置标题
            string resolvedTitle = !string.IsNullOrWhiteSpace(title)
                ? title
                : Application.Current?.MainWindow?.Title ?? "SolreLia";
            Title = resolvedTitle;
            TitleText.Text = resolvedTitle;

            // 设置消息内容
            MessageText.Text = message;

            // 配置按钮
            ConfigureButtons(buttons);
        }

        /// <summary>
        /// 显示带有消息的对话框
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText)
        {
            // Passing string.Empty as the caption makes the constructor use the fallback title.
            return ShowCore(messageBoxText, string.Empty, MessageBoxButton.OK, null);
        }

        /// <summary>
        /// 显示带有消息和标题的对话框
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            return ShowCore(messageBoxText, caption, MessageBoxButton.OK, null);
        }

        /// <summary>
        /// 显示带有消息、标题和按钮的对话框
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton buttons)
        {
            return ShowCore(messageBoxText, caption, buttons, null);
        }

        /// <summary>
        /// 显示带有消息、标题、按钮和所有者窗口的对话框
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton buttons, Window owner)
        {
            return ShowCore(messageBoxText, caption, buttons, owner);
        }

        private static MessageBoxResult ShowCore(string messageBoxText, string caption, MessageBoxButton buttons, Window? owner)
        {
            var dialog = new CustomMessageBox(messageBoxText, caption, buttons);

            // Without an explicit owner the main window is used; if that is also null, the dialog
            // centers on the screen.
            if (owner == null)
            {
                owner = Application.Current?.MainWindow;
            }

            if (owner is not null)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Blocks until the dialog closes; the return value of ShowDialog is ignored, and
            // _result carries the answer.
            dialog.ShowDialog();
            return dialog._result;
        }

        private void ConfigureButtons(MessageBoxButton buttons)
        {
            // Resets the cancel and default state first, so only the buttons configured below
            // count.
            HideAllButtons();
            _hasCancelButton = false;
            _cancelResult = MessageBoxResult.Cancel;
            _defaultResult = MessageBoxResult.OK;

            switch (buttons)
            {
                case MessageBoxButton.OK:
                    ConfigureButton(PrimaryButton, UiText.GetText("UI_BUTTON_OK"), MessageBoxResult.OK, isDefault: true);
                    break;

                case MessageBoxButton.OKCancel:
                    ConfigureButton(PrimaryButton, UiText.GetText("UI_BUTTON_OK"), MessageBoxResult.OK, isDefault: true);
                    ConfigureButton(SecondaryButton, UiText.GetText("UI_BUTTON_CANCEL"), MessageBoxResult.Cancel, isCancel: true);
                    break;

                case MessageBoxButton.YesNo:
                // YesNoCancel gets the same Yes and No buttons as YesNo, with No as the cancel
                // result, so the close button and Escape both return No.
                case MessageBoxButton.YesNoCancel:
                    ConfigureButton(PrimaryButton, UiText.GetText("UI_BUTTON_YES"), MessageBoxResult.Yes, isDefault: true);
                    ConfigureButton(SecondaryButton, UiText.GetText("UI_BUTTON_NO"), MessageBoxResult.No, isCancel: true);
                    break;

                // Any other value falls back to a single OK button.
                default:
                    ConfigureButton(PrimaryButton, UiText.GetText("UI_BUTTON_OK"), MessageBoxResult.OK, isDefault: true);
                    break;
            }
        }

        private void ConfigureButton(Button button, string caption, MessageBoxResult result, bool isDefault = false, bool isCancel = false)
        {
            // An empty caption hides the button and skips the cancel registration, so Escape then
            // falls back to _defaultResult.
            if (string.IsNullOrEmpty(caption))
            {
                button.Visibility = Visibility.Collapsed;
                return;
            }

            button.Visibility = Visibility.Visible;
            button.Content = caption;
            // Tag holds the result that Button_Click reads back.
            button.Tag = result;
            button.IsDefault = isDefault;
            button.IsCancel = isCancel;

            if (isCancel)
            {
                _hasCancelButton = true;
                _cancelResult = result;
            }
        }

        private void HideAllButtons()
        {
            PrimaryButton.Visibility = Visibility.Collapsed;
            SecondaryButton.Visibility = Visibility.Collapsed;
        }

        #region 事件处理

        /// <summary>
        /// 处理顶部关闭按钮点击事件
        /// </summary>
        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Reports _cancelResult, which stays Cancel when no button was registered as cancel;
            // for example, an OK-only box closed this way returns Cancel.
            _result = _cancelResult;
            Close();
        }

        /// <summary>
        /// 处理对话框按钮点击事件
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal dialog; a sender without a MessageBoxResult
            // tag yields _defaultResult.
            _result = sender is Button { Tag: MessageBoxResult result } ? result : _defaultResult;
            DialogResult = true;
        }

        /// <summary>
        /// 处理窗口加载事件
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Focuses the primary button when it is shown, otherwise the secondary one.
            Button? focusTarget = PrimaryButton.IsVisible ? PrimaryButton : SecondaryButton;
            if (focusTarget is not null)
            {
                focusTarget.Focus();
            }

            WindowSizingHelper.ApplyWindowSize(this);
        }

        /// <summary>
        /// 处理键盘快捷键
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            // An OK-only box has no cancel button, so Escape returns OK, while OKCancel returns
            // Cancel. Marking the key handled keeps Escape from going on to other handling once
            // the result is set.
            _result = _hasCancelButton ? _cancelResult : _defaultResult;
            DialogResult = true;
            e.Handled = true;
        }

        /// <summary>
        /// 窗口关闭事件
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Covers closes that went through none of the handlers above.
            if (_result == MessageBoxResult.None)
            {
                _result = _defaultResult;
            }
            base.OnClosed(e);
        }
        #endregion
    }
}
