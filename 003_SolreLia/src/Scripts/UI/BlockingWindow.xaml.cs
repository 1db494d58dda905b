/*
 * Shows a non-modal overlay window with a message and an optional cancel button, laid over the
 * window it belongs to, after an optional delay. Callers go through CreateAndShow, which moves to
 * the UI thread, picks an owner, registers the overlay in the static Instances list and starts the
 * delay; Hide or HideAndDispose end it. While an owner is tracked, the overlay copies the owner's
 * size and position on every move, resize or state change, and it hides itself while the owner is
 * minimized. Closing detaches those owner handlers and removes the overlay from Instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace SolreLia.Scripts.UI
{
    /// <summary>
    /// BlockingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class BlockingWindow : Window
    {
        /// <summary>
        /// Every overlay made by CreateAndShow, kept so HideAndDisposeAll can reach them; an entry
        /// is removed when its window closes.
        /// </summary>
        private static readonly List<BlockingWindow> Instances = new();
        /// <summary>
        /// Delays the first appearance: a Hide that arrives before the tick stops the timer, so
        /// work that ends within the delay never shows the overlay.
        /// </summary>
        private DispatcherTimer _delayTimer;
        /// <summary>
        /// Owner whose bounds events are currently subscribed; null when not attached, which makes
        /// SyncBoundsToOwner return without doing anything.
        /// </summary>
        private Window? _trackedOwner;

        public BlockingWindow()
        {
            InitializeComponent();
            _delayTimer = new DispatcherTimer();
            _delayTimer.Tick += OnDelayTimerTick;
            Closed += OnClosed;
        }

        /// <summary>
        /// With an owner, the overlay covers it exactly; without one, it falls back to the shared
        /// sizing helper.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner is Window owner)
            {
                AttachToOwner(owner);
            }
            else
            {
                WindowSizingHelper.ApplyWindowSize(this);
            }
        }

        /// <summary>
        /// Syncs once right away and then follows the owner; the three subscriptions must be
        /// mirrored in DetachFromOwner, or the owner's events keep reaching this overlay after it
        /// is gone.
        /// </summary>
        private void AttachToOwner(Window owner)
        {
            _trackedOwner = owner;
            SyncBoundsToOwner();
            owner.SizeChanged += OnOwnerBoundsChanged;
            owner.LocationChanged += OnOwnerBoundsChanged;
            owner.StateChanged += OnOwnerBoundsChanged;
        }

        /// <summary>
        /// Returns early when nothing is attached, so Hide followed by Close, which both detach,
        /// does nothing the second time.
        /// </summary>
        private void DetachFromOwner()
        {
            if (_trackedOwner is null)
            {
                return;
            }

            _trackedOwner.SizeChanged -= OnOwnerBoundsChanged;
            _trackedOwner.LocationChanged -= OnOwnerBoundsChanged;
            _trackedOwner.StateChanged -= OnOwnerBoundsChanged;
            _trackedOwner = null;
        }

        private void OnOwnerBoundsChanged(object? sender, EventArgs e)
        {
            SyncBoundsToOwner();
        }

        private void SyncBoundsToOwner()
        {
            if (_trackedOwner is null)
            {
                return;
            }

            // Hides the overlay while the owner is minimized so it does not stay on screen alone,
            // and shows it again when the owner comes back. Returns without resizing, because a
            // minimized owner has no usable bounds.
            if (_trackedOwner.WindowState == WindowState.Minimized)
            {
                if (IsVisible)
                {
                    base.Hide();
                }

                return;
            }

            // Uses base.Show and base.Hide rather than this class's Show and Hide, because those
            // would restart the delay timer, or detach from the owner and clear Cancelled, which
            // would end the tracking that brings the overlay back when the owner is restored.
            if (!IsVisible)
            {
                base.Show();
            }

            // ActualWidth is 0 before the owner's first layout pass, so the requested Width is
            // used instead; that can be NaN for automatic sizing. For example, ActualWidth 0 with
            // Width NaN leaves the overlay's bounds unchanged.
            double width = _trackedOwner.ActualWidth > 0 ? _trackedOwner.ActualWidth : _trackedOwner.Width;
            double height = _trackedOwner.ActualHeight > 0 ? _trackedOwner.ActualHeight : _trackedOwner.Height;
            if (double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0)
            {
                return;
            }

            Width = width;
            Height = height;
            Left = _trackedOwner.Left;
            Top = _trackedOwner.Top;
        }

        /// <summary>
        /// Runs on every close, whichever path triggered it, so the owner handlers and the
        /// Instances entry do not outlive the window.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            DetachFromOwner();
            Instances.Remove(this);
        }

        /// <summary>
        /// 显示阻断窗口（基础版本）
        /// </summary>
        /// <param name="message">显示的消息内容</param>
        /// <param name="showCancelButton">是否显示取消按钮</param>
        /// <param name="delayMilliseconds">显示延迟时间（毫秒）</param>
        public void Show(string message = "Processing...", bool showCancelButton = false, int delayMilliseconds = 500)
        {
            MessageText.Text = message;
            CancelButton.Visibility = showCancelButton ? Visibility.Visible : Visibility.Collapsed;

            // A delay of 0 or less shows the overlay at once. With the default 500 ms, a task that
            // finishes in 200 ms and then calls Hide never shows the overlay.
            if (delayMilliseconds > 0)
            {
                _delayTimer.Interval = TimeSpan.FromMilliseconds(delayMilliseconds);
                _delayTimer.Start();
            }
            else
            {
                base.Show();
            }
        }

        /// <summary>
        /// 隐藏阻断窗口
        /// </summary>
        public void Hide()
        {
            // Stopping the timer first cancels a pending delayed show, and detaching keeps an
            // owner restore from showing the overlay again.
            _delayTimer.Stop();
            DetachFromOwner();
            base.Hide();
            // Drops every Cancelled subscriber, so handlers added by CreateAndShowWithCancel do
            // not carry over if the same window is shown again.
            Cancelled = null;
        }

        /// <summary>
        /// 设置显示的消息内容
        /// </summary>
        public string Message
        {
            get => MessageText.Text;
            set => MessageText.Text = value;
        }

        /// <summary>
        /// 取消按钮被点击时触发的事件
        /// </summary>
        public event EventHandler? Cancelled;

        /// <summary>
        /// 延迟定时器触发事件
        /// </summary>
        private void OnDelayTimerTick(object? sender, EventArgs e)
        {
            _delayTimer.Stop();
            base.Show();
        }

        /// <summary>
        /// 取消按钮点击事件处理
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 创建并显示一个新的阻断窗口实例
        /// </summary>
        /// <param name="message">显示的消息内容</param>
        /// <param name="showCancelButton">是否显示取消按钮</param>
        /// <param name="delayMilliseconds">显示延迟时间（毫秒）</param>
        /// <returns>新创建的BlockingWindow实例</returns>
        public static BlockingWindow CreateAndShow(string message = "Processing...", bool showCancelButton = false, int delayMilliseconds = 500)
        {
            // 确保在UI线程上执行
            if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            {
                // Invoke blocks until the UI thread has built and shown the window, then returns
                // that instance; without a current Application, the call stays on the calling
                // thread.
                return dispatcher.Invoke(() => CreateAndShow(message, showCancelButton, delayMilliseconds));
            }

            var window = new BlockingWindow();
            var owner = ResolveOwner();
            if (owner is not null)
            {
                window.Owner = owner;
                // Manual placement because SyncBoundsToOwner sets Left and Top itself.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
            }

            Instances.Add(window);
            window.Show(message, showCancelButton, delayMilliseconds);
            return window;
        }

        /// <summary>
        /// Picks the active loaded window, else the first loaded one in Application.Windows order,
        /// else MainWindow, which can be null. For example, with an inactive loaded main window and
        /// an active loaded settings window, the settings window is chosen.
        /// </summary>
        private static Window? ResolveOwner()
        {
            var app = Application.Current;
            if (app is null)
            {
                return null;
            }

            Window? preferredOwner = null;
            foreach (Window window in app.Windows)
            {
                // Other overlays are skipped so that a new overlay never attaches to an existing
                // one, and windows that are not loaded are skipped as well.
                if (window is BlockingWindow || !window.IsLoaded)
                {
                    continue;
                }

                if (window.IsActive)
                {
                    return window;
                }

                preferredOwner ??= window;
            }

            return preferredOwner ?? app.MainWindow;
        }

        /// <summary>
        /// 创建并显示一个带自定义取消处理的阻断窗口
        /// </summary>
        /// <param name="message">显示的消息内容</param>
        /// <param name="cancelHandler">取消按钮的自定义处理函数</param>
        /// <param name="delayMilliseconds">显示延迟时间（毫秒）</param>
        /// <returns>新创建的BlockingWindow实例</returns>
        public static BlockingWindow CreateAndShowWithCancel(string message = "Processing...", EventHandler? cancelHandler = null, int delayMilliseconds = 500)
        {
            // Passes true so the cancel button is shown; a null handler leaves Cancelled with no
            // subscriber.
            var window = CreateAndShow(message, true, delayMilliseconds);
            if (cancelHandler != null)
            {
                window.Cancelled += cancelHandler;
            }

            return window;
        }

        /// <summary>
        /// 隐藏并销毁指定的阻断窗口
        /// </summary>
        /// <param name="window">要隐藏的BlockingWindow实例</param>
        public static void HideAndDispose(BlockingWindow window)
        {
            if (window is null)
            {
                return;
            }

            // Hide stops any pending timer and clears Cancelled; Close then raises Closed, whose
            // handler also detaches and removes the Instances entry, and List.Remove of a missing
            // item just returns false.
            window.Hide();
            window.Close();
            Instances.Remove(window);
        }

        /// <summary>
        /// 隐藏并销毁所有阻断窗口
        /// </summary>
        public static void HideAndDisposeAll()
        {
            // Iterates a copy because each Close runs OnClosed, which removes the window from
            // Instances, and the live list would change while being enumerated.
            foreach (var window in Instances.ToList())
            {
                window.Hide();
                window.Close();
            }
            Instances.Clear();
        }
    }
}
