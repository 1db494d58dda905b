/*
 * Runs the launcher's main window. It shows news fetched in the background as a tabbed list and an
 * image carousel, drives the game version check and update through a patch state machine, shows
 * update progress, and starts the game. A news response goes through ParseNewsData into per-tab
 * lists and one deduplicated carousel list, which InitNewsTab and InitCarousel turn into controls;
 * buttons, dots and a timer then move _currentCarouselIndex and call UpdateCarouselDisplay. Update
 * reports reach OnUpdateProgress, which only records them, and the 800 ms refresh timer draws
 * them. News fetch, version check and update run on the thread pool and return through the
 * Dispatcher before they touch controls or the state machine. The constructor wires the timers,
 * the tray icon and the language handler, Loaded starts the timers and gives the state machine its
 * first click, and Closed releases them again.
 */
using SolreLia.Scripts;
using SolreLia.Scripts.Config;
using SolreLia.Scripts.Localization;
using SolreLia.Scripts.Log;
using SolreLia.Scripts.News;
using SolreLia.Scripts.StateMachine;
using SolreLia.Scripts.Telemetry;
using SolreLia.Scripts.UI;
using SolreLia.Scripts.Update;
using SolreLia.Scripts.Utils;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using UpdateSystem.Services;
using UpdateSystem.Models;

namespace SolreLia
{
    public partial class MainWindow : Window
    {
        #region News and Carousel

        /// <summary>
        /// InitCarousel switches between these two margins. The list sits 381 from the top when the
        /// carousel is shown above it, and 60 when the carousel is collapsed.
        /// </summary>
        private static readonly Thickness NewsListMarginWithCarousel = new(0, 381, 0, 0);
        private static readonly Thickness NewsListMarginWithoutCarousel = new(0, 60, 0, 0);

        // 新闻分类数据源（key=Latest/Notice/News）
        private readonly Dictionary<string, NewsTabData> _newsTabDic = new()
        {
            { "Latest", new NewsTabData { MoreUrl = "https://official.example/news" } },
            { "Notice", new NewsTabData { MoreUrl = "https://official.example/news?pid=1" } },
            { "News",   new NewsTabData { MoreUrl = "https://official.example/news?pid=2" } }
        };

        /// <summary>
        /// InitNewsTab indexes _newsTabDic with this key, so it must always be one of its keys.
        /// InitNews redraws this tab after each fetch.
        /// </summary>
        private string _currentTab = "Latest";
        /// <summary>
        /// Position in _globalCarouselList of the slide now shown. Every change is followed by
        /// UpdateCarouselDisplay, which scrolls to this index times the slide width.
        /// </summary>
        private int _currentCarouselIndex = 0;

        // 轮播初始化时间
        private readonly DispatcherTimer _carouselTimer = new();
        /// <summary>
        /// Milliseconds between automatic slide changes. The constructor copies it into the
        /// carousel timer's interval.
        /// </summary>
        private const int CarouselInterval = 5000;
        // ✅ 全局轮播列表：存储有轮播图的新闻
        private readonly List<NewsItemModel> _globalCarouselList = [];
        // 全局固定常量
        private const int DefaultShowCount = 4; // 默认显示数量
        /// <summary>
        /// Every slide border is exactly this wide, and UpdateCarouselDisplay scrolls by multiples
        /// of it. For example, index 2 scrolls to offset 1358.
        /// </summary>
        private const double CarouselImageDisplayWidth = 679;  // 固定轮播图宽度
        private const double CarouselImageDisplayHeight = 286; // 固定轮播图高度
        /// <summary>
        /// Pack URIs of the indicator dot images. Exactly one dot, the one at the current index,
        /// gets the active image.
        /// </summary>
        private const string CarouselDotActivePackUri = "pack://application:,,,/Assets/Textures/T_Launcher_Carousel_Dot_Active.png";
        private const string CarouselDotDeactivePackUri = "pack://application:,,,/Assets/Textures/T_Launcher_Carousel_Dot_Deactive.png";

        /// <summary>
        /// 新闻页签切换事件
        /// </summary>
        private void NewsTab_Click(object sender, RoutedEventArgs e)
        {
            // Tabs are RadioButtons whose Tag holds the tab key. A missing Tag, or a click on the
            // tab already shown, changes nothing.
            if (sender is not RadioButton rb) return;
            string? tabKey = rb.Tag?.ToString();
            if (string.IsNullOrEmpty(tabKey)) return;
            // 切换页签后刷新新闻列表
            if (tabKey == _currentTab) return;
            // InitCarousel rebuilds every slide from the shared carousel list and resets the index
            // to 0, so switching tabs restarts the carousel at its first slide.
            InitNewsTab(tabKey);
            InitCarousel();
        }

        /// <summary>
        /// 轮播上一张
        /// </summary>
        private void CarouselPrev_Click(object sender, RoutedEventArgs e)
        {
            var carouselList = _globalCarouselList;
            // An empty list returns early. With 3 slides, index 0 wraps to 2, and any other index
            // steps down by one.
            if (carouselList.Count == 0) return;
            // 索引-1，到0则跳到最后一张
            _currentCarouselIndex = (_currentCarouselIndex - 1 < 0)
                ? carouselList.Count - 1
                : _currentCarouselIndex - 1;
            UpdateCarouselDisplay();
        }

        /// <summary>
        /// 轮播下一张
        /// </summary>
        private void CarouselNext_Click(object sender, RoutedEventArgs e)
        {
            var carouselList = _globalCarouselList;
            // The empty check returns before the modulo, which would divide by zero. With 3
            // slides, index 2 becomes (2 + 1) % 3 = 0.
            if (carouselList.Count == 0) return;
            // 索引+1，循环播放
            _currentCarouselIndex = (_currentCarouselIndex + 1) % carouselList.Count;
            UpdateCarouselDisplay();
        }

        /// <summary>
        /// 新闻项点击打开链接
        /// </summary>
        private void NewsItem_Click(object sender, MouseButtonEventArgs e)
        {
            // The event can come from the element bound to the item or from a child inside it. The
            // direct DataContext is tried first, then the visual ancestors.
            NewsItemModel? news = null;

            // 兼容两种事件载体场景
            if (sender is FrameworkElement fe && fe.DataContext is NewsItemModel n1)
            {
                news = n1;
            }
            else if (sender is DependencyObject dep)
            {
                // Walks up until an ancestor's DataContext is a NewsItemModel. At the root
                // GetParent returns null, which ends the loop with news still null.
                DependencyObject? parent = dep;
                while (parent != null)
                {
                    if (parent is FrameworkElement pfe && pfe.DataContext is NewsItemModel n2)
                    {
                        news = n2;
                        break;
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }
            }

            // 打开链接
            if (news != null && !string.IsNullOrEmpty(news.LinkUrl))
            {
                // Items that have no model or an empty LinkUrl are not opened, but the event is
                // still marked handled below.
                SystemUtils.OpenUrl(news.LinkUrl);
            }

            // 阻止事件冒泡
            e.Handled = true;
        }

        /// <summary>
        /// “更多”按钮点击
        /// </summary>
        private void NewsMore_Click(object sender, RoutedEventArgs e)
        {
            // InitNewsTab stores the shown tab's key in the button's Tag, so the "more" address
            // comes from the tab that is currently displayed.
            var btn = (Button)sender;
            var tabKey = btn.Tag.ToString();
            string? moreUrl = _newsTabDic[tabKey].MoreUrl;
            if (!string.IsNullOrEmpty(moreUrl))
            {
                SystemUtils.OpenUrl(moreUrl);
            }
        }

        /// <summary>
        /// Each tab's own lists and the global carousel list are emptied and refilled from the
        /// response. An item goes into a carousel list only when it has an image URL.
        /// </summary>
        private void ParseNewsData(NewsResponse resp)
        {
            // 清空所有列表
            foreach (var key in _newsTabDic.Keys)
            {
                // Every list is emptied before it is refilled, so each fetch (once at load and
                // then every 6 hours) replaces the content instead of adding to it.
                _newsTabDic[key].NewsList.Clear();
                _newsTabDic[key].CarouselList.Clear();
            }
            _globalCarouselList.Clear();

            // Latest 列表
            if (resp.Latest != null && resp.Latest.Count > 0)
            {
                foreach (var item in resp.Latest)
                {
                    // Each response list maps to a fixed tab key: Latest to "Latest", Announcement
                    // to "Notice" and News to "News". Only items with an image URL also join the
                    // carousel lists.
                    var model = ToNewsItemModel(item, "Latest");
                    _newsTabDic["Latest"].NewsList.Add(model);
                    if (!string.IsNullOrEmpty(model.ImageUrl))
                    {
                        _newsTabDic["Latest"].CarouselList.Add(model);
                        // 同步添加到全局轮播列表
                        _globalCarouselList.Add(model);
                    }
                }
            }
            // Announcement（通知）
            if (resp.Announcement != null && resp.Announcement.Count > 0)
            {
                foreach (var item in resp.Announcement)
                {
                    var model = ToNewsItemModel(item, "Notice");
                    _newsTabDic["Notice"].NewsList.Add(model);
                    if (!string.IsNullOrEmpty(model.ImageUrl))
                    {
                        _newsTabDic["Notice"].CarouselList.Add(model);
                        // 同步添加到全局轮播列表
                        _globalCarouselList.Add(model);
                    }
                }
            }
            // News（新闻）
            if (resp.News != null && resp.News.Count > 0)
            {
                foreach (var item in resp.News)
                {
                    var model = ToNewsItemModel(item, "News");
                    _newsTabDic["News"].NewsList.Add(model);
                    if (!string.IsNullOrEmpty(model.ImageUrl))
                    {
                        _newsTabDic["News"].CarouselList.Add(model);
                        // 同步添加到全局轮播列表
                        _globalCarouselList.Add(model);
                    }
                }
            }


            // 全局轮播列表按ID去重
            var existingIds = new HashSet<string>();
            // One article can sit in several response lists. Keeping the first copy of each Id
            // holds the order Latest, Notice, News; for example, Ids 7, 9 in Latest and 9, 12 in
            // News give the carousel 7, 9, 12.
            var distinctCarousel = new List<NewsItemModel>();
            foreach (var item in _globalCarouselList)
            {
                // HashSet.Add returns false for an Id that was already seen, so later duplicates
                // are dropped.
                if (existingIds.Add(item.Id)) // Add返回true=ID未重复
                {
                    distinctCarousel.Add(item);
                }
            }
            // The list is rewritten in place rather than replaced, so the readonly field and the
            // locals that alias it keep pointing at the deduplicated items.
            _globalCarouselList.Clear();
            _globalCarouselList.AddRange(distinctCarousel);

        }


        /// <summary>
        /// 初始化新闻页签
        /// </summary>
        private void InitNewsTab(string tabKey)
        {

            // 设置当前页签
            TabLatest.IsChecked = tabKey == "Latest";
            // Setting IsChecked in code keeps the tab highlight correct when the tab is chosen by
            // InitNews after a fetch rather than by a click.
            TabNotice.IsChecked = tabKey == "Notice";
            TabNews.IsChecked = tabKey == "News";
            _currentTab = tabKey;
            // 加载对应新闻列表（只取最新4条）
            var newsData = _newsTabDic[tabKey];
            // The tab's items are copied, sorted newest first and cut to four. Each date is tried
            // with culture-aware TryParse, then as exact yyyy-MM-dd in the invariant culture; a
            // date that fails both, such as a blank one, sorts last as MinValue.
            var displayList = newsData.NewsList
                .ToList()
                .OrderByDescending(n =>
                {
                    // 优先尝试解析 yyyy/MM/dd 格式
                    if (DateTime.TryParse(n.PublishDate, out DateTime dt))
                        return dt;
                    // 尝试解析 yyyy-MM-dd 格式
                    if (DateTime.TryParseExact(n.PublishDate, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out dt))
                        return dt;
                    // 解析失败返回最小日期
                    return DateTime.MinValue;
                }).Take(4)
                .ToList();
            // A new collection replaces the previous items each time, rather than editing the
            // bound collection.
            NewsListView.ItemsSource = new ObservableCollection<NewsItemModel>(displayList);
            // “更多”按钮显示/隐藏
            NewsMoreBtn.Visibility = (newsData.NewsList.Count > 4) ? Visibility.Visible : Visibility.Collapsed;
            // The button appears only when the tab holds more than the four items shown. Its Tag
            // carries the tab key that NewsMore_Click reads.
            NewsMoreBtn.Tag = tabKey;
        }

        /// <summary>
        /// 初始化轮播
        /// </summary>
        private void InitCarousel()
        {
            // 直接用全局轮播列表（无跨页签问题）
            var carouselList = _globalCarouselList;
            // With no image items, the carousel is hidden and the list moves up to the smaller
            // margin. The old slides are left in place but are not visible.
            if (carouselList.Count == 0)
            {
                CarouselContainer.Visibility = Visibility.Collapsed;
                NewsListContainer.Margin = NewsListMarginWithoutCarousel;
                return;
            }
            CarouselContainer.Visibility = Visibility.Visible;
            NewsListContainer.Margin = NewsListMarginWithCarousel;
            // Both panels are cleared before they are rebuilt, so each call leaves exactly one
            // slide and one dot per carousel item, in list order.
            CarouselImageStack.Children.Clear();
            CarouselIndicatorWrap.Children.Clear();

            // 生成轮播图
            for (int i = 0; i < carouselList.Count; i++)
            {
                // news is declared inside the loop, so each slide's click lambda captures its own
                // item and opens that item's link.
                var news = carouselList[i];
                var imgBorder = new System.Windows.Controls.Border
                {
                    Width = CarouselImageDisplayWidth,
                    Height = CarouselImageDisplayHeight,
                    ClipToBounds = true,
                    Background = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // A relative or malformed ImageUrl makes the Uri constructor throw. The empty
                // catch leaves UriSource null, so the slide gets no picture but keeps its border
                // and dot, and the slide positions still match the indices.
                BitmapImage bitmapImage = new();
                try
                {
                    // 初始化位图源
                    bitmapImage.BeginInit();
                    bitmapImage.UriSource = new Uri(news.ImageUrl);
                    // 指定缓存选项（关键，用于优化加载）
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    // 初始化完成
                    bitmapImage.EndInit();
                }
                catch
                {
                }
                // The image is shown only when a UriSource was set, so a failed load leaves an
                // empty, transparent slide.
                var imgCtrl = new System.Windows.Controls.Image
                {

                    Source = bitmapImage.UriSource != null ? bitmapImage : null,
                    Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Clicking a slide opens its item's link.
                MouseButtonEventHandler compatHandler = (_, _) => SystemUtils.OpenUrl(news.LinkUrl);
                imgCtrl.MouseLeftButtonUp += compatHandler;
                imgBorder.Child = imgCtrl;
                CarouselImageStack.Children.Add(imgBorder);
                // 指示器
                var dot = new System.Windows.Controls.Image
                {
                    Width = 28,
                    Height = 28,
                    Stretch = Stretch.Uniform,
                    Source = new BitmapImage(new Uri(i == 0 ? CarouselDotActivePackUri : CarouselDotDeactivePackUri, UriKind.Absolute)),
                    Tag = i,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                // Each dot's Tag holds its slide index i, so a click jumps straight to that slide.
                // The first dot starts active, matching the index reset to 0 below.
                dot.MouseLeftButtonUp += (s, e) =>
                {
                    _currentCarouselIndex = (int)((System.Windows.Controls.Image)s).Tag;
                    UpdateCarouselDisplay();
                };
                CarouselIndicatorWrap.Children.Add(dot);
            }

            // 初始化轮播状态
            _currentCarouselIndex = 0;
            // 初始化完成后刷新显示
            UpdateCarouselDisplay();
        }

        /// <summary>
        /// 更新轮播展示
        /// </summary>
        private void UpdateCarouselDisplay()
        {
            // 没有轮播图时直接返回
            if (_globalCarouselList.Count == 0)
            {
                // Nothing to scroll or mark when there are no slides.
                return;
            }

            // 直接使用真实宽度滚，无缝、100%准
            CarouselScrollViewer.ScrollToHorizontalOffset(CarouselImageDisplayWidth * _currentCarouselIndex);
            // 3. 更新指示器状态
            for (int i = 0; i < CarouselIndicatorWrap.Children.Count; i++)
            {
                // Dots were added in the same order as the slides, so child i belongs to slide i.
                // Every call reloads the dot image for each dot.
                if (CarouselIndicatorWrap.Children[i] is System.Windows.Controls.Image dot)
                {
                    string iconPath = (i == _currentCarouselIndex)
                        ? CarouselDotActivePackUri
                        : CarouselDotDeactivePackUri;
                    dot.Source = new BitmapImage(new Uri(iconPath, UriKind.Absolute));
                }
            }
        }

        /// <summary>
        /// Checking IsEnabled first makes repeated calls harmless; InitNews calls this after every
        /// fetch.
        /// </summary>
        private void StartCarouselTimer()
        {
            if (!_carouselTimer.IsEnabled)
            {
                _carouselTimer.Start();
            }
        }

        private void StopCarouselTimer()
        {
            if (_carouselTimer.IsEnabled)
            {
                _carouselTimer.Stop();
            }
        }

        /// <summary>
        /// Automatic advance, the same step as CarouselNext_Click, every CarouselInterval
        /// milliseconds once InitNews has started the timer.
        /// </summary>
        private void CarouselTimer_Tick(object sender, EventArgs e)
        {
            var carouselList = _globalCarouselList;
            if (carouselList.Count == 0)
            {
                return;
            }

            // 自动切换下一张（和手动下一个逻辑一致）
            _currentCarouselIndex = (_currentCarouselIndex + 1) % carouselList.Count;
            // 刷新轮播展示
            UpdateCarouselDisplay();
        }
        #endregion
        /// <summary>
        /// Localized text of the last update phase. OnUpdateProgress logs only when it changes, and
        /// UpdatePatchPhaseDisplay writes it into TextPhase.
        /// </summary>
        private string _lastPatchStatus = string.Empty; // 初始化为空或默认状态

        // 更新进度状态
        private UpdatePhase _lastResponsePhase;
        /// <summary>
        /// Latest progress report. It stays null until the first report arrives, and while it is
        /// null UpdateUiProgress clears the progress texts.
        /// </summary>
        private UpdateProgress? _lastResponse;
        /// <summary>
        /// Dot counter for processing phases. It is reset to 0 on each phase change, cycles 0 to 3
        /// during Applying and Verifying, and 1 to 3 during Preparing and Cleanup.
        /// </summary>
        private int _processingAnimationFrame;
        private readonly PatchStateMachine _stateMachine;
        /// <summary>
        /// Created in the constructor on the UI thread, so by Progress&lt;T&gt; behaviour its
        /// OnUpdateProgress callback is posted to that thread even though the update reports from a
        /// background task.
        /// </summary>
        private readonly Progress<UpdateProgress> _updateProgress;
        /// <summary>
        /// Whether the last report was in the Downloading phase. A flip triggers an immediate state
        /// machine UI update.
        /// </summary>
        private bool _isCurrentlyDownloading;
        /// <summary>
        /// True from the start of StartUpdate until the background update ends and resets it on the
        /// UI thread. While it is true, StartUpdate resumes instead of starting a second run.
        /// </summary>
        private bool _updateRunning;

        // 定时器
        private readonly DispatcherTimer _uiRefreshTimer;
        /// <summary>
        /// These timers use background priority on the application dispatcher, so their Tick
        /// handlers run on the UI thread.
        /// </summary>
        private readonly DispatcherTimer _newsTimer = new(DispatcherPriority.Background, Application.Current.Dispatcher);
        private readonly DispatcherTimer _serverStatusTimer = new(DispatcherPriority.Background, Application.Current.Dispatcher);
        private readonly DispatcherTimer _telemetryTimer = new(DispatcherPriority.Background, Application.Current.Dispatcher);

        // 更新遥测数据
        private DateTimeOffset _updateStartedAt;
        /// <summary>
        /// Version endpoints of the current update run, taken by BeginUpdateTelemetry and sent by
        /// ReportUpdateTelemetry.
        /// </summary>
        private string _updateFromVersion = string.Empty;
        private string _updateToVersion = string.Empty;
        /// <summary>
        /// Running counters for update telemetry. BeginUpdateTelemetry zeroes them,
        /// OnUpdateProgress feeds them, and ReportUpdateTelemetry turns them into peak and average
        /// speed.
        /// </summary>
        private long _updateDownloadedBytes;
        private long _updatePeakBytesPerSecond;
        private long _updateSpeedSampleTotal;
        private long _updateSpeedSampleCount;

        /// <summary>
        /// Last server status that was fetched. A failed or null fetch keeps the previous value.
        /// The static LaunchGame reads it through the main window.
        /// </summary>
        private ServerStatus? _lastServerStatus;
        /// <summary>
        /// This holds the previous launcher state, so that a GameRunning to None
        /// transition can be detected.
        /// </summary>
        private LauncherState _previousLauncherState;

        // 系统托盘
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        /// <summary>
        /// Both are created in InitializeSystemTray, rebuilt or retitled on language change, and
        /// disposed when the window closes.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip? _trayMenu;

        /// <summary>
        /// Exposes the downloading flag that OnUpdateProgress keeps.
        /// </summary>
        public bool IsCurrentlyDownloading => _isCurrentlyDownloading;
        public MainWindow()
        {
            InitializeComponent();
            // The feedback button shows only when the config flag is exactly true; a missing
            // config hides it.
            ButtonFeedback.Visibility = ConfigManager.Config?.EnablePlayerFeedback == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Each shortcut button takes its link and title from SocialLinks, and its icon and QR
            // picture from the textures, keyed by its name without "Button" (ButtonQQ reads "QQ").
            foreach (var shortcut in RightShortcutPanel.Children.OfType<QrCodeButton>())
            {
                // The name's first six characters ("Button") are cut off to form the key, which
                // picks the icon and QR code textures by naming pattern.
                string key = shortcut.Name.Substring("Button".Length);
                shortcut.IconSource = new BitmapImage(new Uri($"pack://application:,,,/Assets/Textures/T_Launcher_Icon_{key}.png"));
                shortcut.QrCodePath = new BitmapImage(new Uri($"pack://application:,,,/Assets/Textures/T_Launcher_QrCode_{key}.png"));
                // Only keys found in SocialLinks get a Url and Title. Other buttons keep their
                // pictures but no link.
                if (ConfigManager.Config?.SocialLinks?.TryGetValue(key, out var url) == true)
                {
                    shortcut.Url = url;
                    shortcut.Title = key;
                }
            }
            // Must be created here, on the UI thread, so that progress callbacks land on the UI
            // thread.
            _updateProgress = new Progress<UpdateProgress>(OnUpdateProgress);
            // The UI refresh ticks every 800 ms on this window's dispatcher. SetUiRefreshInterval
            // can change it later.
            _uiRefreshTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(800)
            };
            _uiRefreshTimer.Tick += UiRefreshTimer_Tick;
            _carouselTimer.Interval = TimeSpan.FromMilliseconds(CarouselInterval);
            _carouselTimer.Tick += CarouselTimer_Tick;
            // 继续初始化状态机和语言变化监听
            _stateMachine = new PatchStateMachine(this);
            _stateMachine.SetState(new NoneState(this, _stateMachine));

            // The tray menu is built now but stays hidden until the window is closed to the tray.
            InitializeSystemTray();

            // 注册语言变化监听
            LocalizationManager.Instance.LanguageChanged += OnLanguageChanged;
            // Timers and the manager subscription start only once the window is loaded, and Closed
            // undoes the timers and the static subscriptions.
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Design size is applied first, then used to size this window.
            WindowSizingHelper.ApplyDesignSize();
            WindowSizingHelper.ApplyWindowSize(this);
            // 初始化进度详情区域为隐藏（显示按钮）
            UpdatePatchDetailVisible(false);
            // 注册状态变化监听
            LauncherStateManager.Instance.StateChanged += OnLauncherStateChanged;
            // The handler is subscribed before the state machine is handed to the manager, so
            // state changes after the hand-over are seen.
            LauncherStateManager.Instance.SetPatchStateMachine(_stateMachine);
            // 启动UI刷新
            StartUiRefresh(); // 初始化News相关
            // News is fetched once now and then every 6 hours. Each fetch fully replaces the
            // lists.
            InitNews();
            _newsTimer.Interval = TimeSpan.FromHours(6); // 6小时
            // The tick already runs on the UI thread, so InvokeAsync only queues InitNews; the
            // fetch itself still runs on the thread pool.
            _newsTimer.Tick += async (_, _) =>
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    InitNews();
                });
            };
            _newsTimer.Start();
            // The server status is first checked when the first minute has passed. Until then
            // _lastServerStatus is null and LaunchGame does not block the launch.
            _serverStatusTimer.Interval = TimeSpan.FromMinutes(1); // 每分钟
            _serverStatusTimer.Tick += async (_, _) =>
            {
                await Dispatcher.InvokeAsync(async () =>
                {
                    await CheckServerStatusAsync();
                });
            };
            _serverStatusTimer.Start();
            _telemetryTimer.Interval = TimeSpan.FromMinutes(30);
            _telemetryTimer.Tick += TelemetryTimer_Tick;
            _telemetryTimer.Start();
            // One activity report is sent at load, then one every 30 minutes through
            // TelemetryTimer_Tick.
            TelemetryService.ReportActivityInBackground();
            // The same call ButtonPatchClick makes, issued once so the state machine acts on
            // NoneState without waiting for a user click.
            _stateMachine.HandleButtonClick();
        }




        private void InitializeSystemTray()
        {
            // The menu texts are resolved when the menu is built, so OnLanguageChanged rebuilds
            // the items.
            _trayMenu = new System.Windows.Forms.ContextMenuStrip();
            _trayMenu.Items.Add(UiText.GetText("TEXT_SHOW_LAUNCHER"), null, (_, _) => ShowWindow());
            _trayMenu.Items.Add(UiText.GetText("TEXT_QUIT"), null, (_, _) => Application.Current.Shutdown());

            // Hidden at start; ButtonCloseClick shows it when the window goes to the tray, and
            // ShowWindow hides it again.
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = UiText.GetText("TEXT_APP_NAME"),
                ContextMenuStrip = _trayMenu,
                Visible = false
            };

            try
            {
                // Load tray icon from the wpf resource pack
                var resInfo = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Textures/T_Battle_Logo.ico", UriKind.Absolute));
                if (resInfo?.Stream != null)
                {
                    // Copy to memory stream to avoid stream access issues
                    using var ms = new System.IO.MemoryStream();
                    resInfo.Stream.CopyTo(ms);
                    ms.Position = 0;
                    _trayIcon.Icon = new System.Drawing.Icon(ms);
                }
            }
            catch (Exception ex)
            {
                // A failed load is only logged, and the tray icon stays without a picture.
                Logger.Error("Failed to load tray icon", ex);
            }


            // Only a left click restores the window; the context menu handles other clicks.
            _trayIcon.MouseClick += (_, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    ShowWindow();
                }
            };
            _trayIcon.DoubleClick += (_, _) => ShowWindow();
        }

        /// <summary>
        /// Restores the window from the tray or a minimized state and hides the tray icon, so
        /// window and icon are never shown together.
        /// </summary>
        private void ShowWindow()
        {
            Visibility = Visibility.Visible;
            WindowState = WindowState.Normal;
            Activate();
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
            }
        }

        private void OnLanguageChanged()
        {
            // 更新托盘菜单
            if (_trayMenu != null)
            {
                // Items are cleared and added again because their text was fixed when they were
                // created.
                _trayMenu.Items.Clear();
                _trayMenu.Items.Add(UiText.GetText("TEXT_SHOW_LAUNCHER"), null, (_, _) => ShowWindow());
                _trayMenu.Items.Add(UiText.GetText("TEXT_QUIT"), null, (_, _) => Application.Current.Shutdown());
            }
            if (_trayIcon != null)
            {
                _trayIcon.Text = UiText.GetText("TEXT_APP_NAME");
            }
            // Lets the current state redraw its localized texts.
            _stateMachine.UpdateUi();
            try
            {
                // UI_LOGO_IMAGE holds a path inside the application pack, such as "/Assets/x.png".
                // An empty value keeps the current logo.
                string logoKey = UiText.GetText("UI_LOGO_IMAGE");
                if (!string.IsNullOrEmpty(logoKey))
                {
                    Uri uri = new Uri("pack://application:,,," + logoKey, UriKind.Absolute);
                    LogoImage.Source = new BitmapImage(uri);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to update logo image on language change", ex);
            }


        }

        /// <summary>
        /// Timers, static event subscriptions and the tray icon are released here, so that singletons
        /// do not keep the window alive and no stale icon stays in the tray.
        /// </summary>
        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            // Disposing the NotifyIcon removes it from the tray when the window closes.
            _trayIcon?.Dispose();
            _trayMenu?.Dispose();
            LocalizationManager.Instance.LanguageChanged -= OnLanguageChanged;
            StopUiRefresh();
            // The news and server status ticks are lambdas that are stopped but not unsubscribed;
            // only the named handlers are detached.
            _uiRefreshTimer.Tick -= UiRefreshTimer_Tick;
            _newsTimer.Stop();
            _serverStatusTimer.Stop();
            _telemetryTimer.Stop();
            _telemetryTimer.Tick -= TelemetryTimer_Tick;
        }

        /// <summary>
        /// Runs every 30 minutes and reports in the background, so the UI thread does not wait.
        /// </summary>
        private void TelemetryTimer_Tick(object? sender, EventArgs e)
        {
            TelemetryService.ReportActivityInBackground();
        }

        /// <summary>
        /// Every 800 ms, the phase text and progress are redrawn from _lastResponse, then the
        /// manager re-evaluates the launcher state.
        /// </summary>
        private void UiRefreshTimer_Tick(object? sender, EventArgs e)
        {
            // Call the partial UI update path which will pick target states from the state machine reference
            UpdateUiState();
            // Also ask the manager to refresh its determined state
            LauncherStateManager.Instance.UpdateState();
        }

        private void OnLauncherStateChanged(object? sender, LauncherState state)
        {
            // When ShowLauncherAfterGameExit is set, a change from GameRunning to None brings the
            // window back.
            Logger.Info($"Launcher state updated: {state}");

            // Logic for showing launcher after game exit
            if (_previousLauncherState == LauncherState.GameRunning && state == LauncherState.None)
            {
                // Check config AND ensure updater is NOT running (implied by None, but good visibility)
                if (ConfigManager.UserSettings?.ShowLauncherAfterGameExit == true)
                {
                    // ShowWindow runs through InvokeAsync because the event may be raised off the
                    // UI thread.
                    Logger.Info("Game exited, bringing launcher to front.");

                    // UI Updates must be on UI thread
                    Dispatcher.InvokeAsync(() =>
                    {
                        ShowWindow();
                    });
                }
            }

            // Stored after the comparison, so the next call compares against this state.
            _previousLauncherState = state;
        }

        public void StartUiRefresh()
        {
            if (!_uiRefreshTimer.IsEnabled)
            {
                _uiRefreshTimer.Start();
            }
        }

        public void StopUiRefresh()
        {
            if (_uiRefreshTimer.IsEnabled)
            {
                _uiRefreshTimer.Stop();
            }
        }

        public void SetUiRefreshInterval(TimeSpan interval)
        {
            // Zero or negative intervals are refused with ArgumentOutOfRangeException.
            if (interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(interval), "Interval must be > 0");
            _uiRefreshTimer.Interval = interval;
        }


        private void InitNews()
        {
            // The fetch runs on the thread pool. The lists the UI reads are rebuilt and the controls
            // updated on the UI thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The network fetch runs on the thread pool. A null result is only logged, and
                    // the current news stays on screen.
                    NewsResponse? resp = await NewsService.FetchNewsModelAsync();
                    if (resp != null)
                    {
                        // The logged total is the sum of the three response lists' counts.
                        int totalNews = resp.Latest.Count + resp.Announcement.Count + resp.News.Count;
                        Logger.Info($"Fetched news payload, total items across lists={totalNews}");
                        // 切回 UI 线程刷新界面
                        Dispatcher.Invoke(() =>
                        {
                            // Order matters: the lists are parsed first so InitNewsTab and
                            // InitCarousel read fresh data. StartCarouselTimer does nothing if the
                            // timer is already running.
                            ParseNewsData(resp);
                            InitNewsTab(_currentTab);
                            InitCarousel();
                            StartCarouselTimer();
                        });
                    }
                    else
                    {
                        Logger.Info("No news fetched or empty response.");
                    }
                }
                catch (Exception ex)
                {
                    // Fetch or UI errors are logged and dropped, so the next timer tick simply
                    // tries again.
                    Logger.Error("Error fetching news", ex);
                }
            });
        }

        private void ButtonPatchClick(object sender, RoutedEventArgs e)
        {
            _stateMachine.HandleButtonClick();
        }

        /// <summary>
        /// Runs on the UI thread via Progress&lt;T&gt;. It only records state and counters; the
        /// refresh timer does the drawing.
        /// </summary>
        private void OnUpdateProgress(UpdateProgress response) { 
            if (response.Phase == UpdatePhase.Failed && !string.IsNullOrEmpty(response.Error))
            {
                Logger.Error("Update reported failure: " + response.Error);
            }

            // 更新「正在下载」标志
            bool isDownloading = response.Phase == UpdatePhase.Downloading;
            // Only a change of the downloading flag redraws the state machine UI at once; other
            // reports wait for the timer.
            if (isDownloading != _isCurrentlyDownloading)
            {
                _isCurrentlyDownloading = isDownloading;
                // 立即刷新按钮（避免等1秒定时器）
                _stateMachine.UpdateUi();
            }


            _lastResponse = response;
            // Max keeps the byte count from going down when a report carries a smaller value, and
            // keeps the highest speed seen as the peak.
            _updateDownloadedBytes = Math.Max(_updateDownloadedBytes, response.DownloadedBytes);
            _updatePeakBytesPerSecond = Math.Max(_updatePeakBytesPerSecond, response.BytesPerSecond);
            // Zero speeds are left out of the average. For example, reports of 100, 0 and 300 give
            // a total of 400 over 2 samples, so the average is 200.
            if (response.BytesPerSecond > 0)
            {
                _updateSpeedSampleTotal += response.BytesPerSecond;
                _updateSpeedSampleCount++;
            }
            var newPhase = response.Phase;
            // A new phase restarts the dot animation from frame 0.
            if (newPhase != _lastResponsePhase)
            {
                _lastResponsePhase = newPhase;
                _processingAnimationFrame = 0;
                Logger.Info($"Update phase changed to {newPhase}");
            }
            // The text is resolved on every report but logged only when it differs from the last
            // one.
            string newStatus = PhaseToText(newPhase);
            if (_lastPatchStatus != newStatus)
            {
                _lastPatchStatus = newStatus;
                Logger.Info("Patch status changed to " + newStatus);
            }
        }

        private void OnCheckComplete(bool result)
        {
            // A true result moves to ReadyToLaunchState and a false one to
            // CheckingDoneNewVersionState. Either way the pre-download area is hidden.
            _stateMachine.SetState(result ? new ReadyToLaunchState(this, _stateMachine) : new CheckingDoneNewVersionState(this, _stateMachine));
            HidePreDownloadButton();
        }

        private async Task RefreshPreDownloadVisibilityAsync()
        {
            // Runs on the dispatcher so it can be awaited from any thread.
            await Dispatcher.InvokeAsync(() => HidePreDownloadButton());
        }

        private void HidePreDownloadButton()
        {
            // Hide pre-download button area since UE update service doesn't support pre-download
            PreDownloadHoverArea.Visibility = Visibility.Collapsed;
            PreDownloadTip.Visibility = Visibility.Collapsed;
        }

        private void ButtonPreDownloadClick(object sender, RoutedEventArgs e)
        {
            // Pre-download functionality removed - UE update service doesn't support it
            HidePreDownloadButton();
        }


        public void StartCheckVersion()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // The check runs on the thread pool, and its result goes back to the UI thread
                    // for the state change.
                    bool result = await GameUpdateService.Instance.CheckForUpdatesAsync();
                    await Dispatcher.InvokeAsync(() => OnCheckComplete(result));
                }
                catch (Exception ex)
                {
                    Logger.Error("StartCheckVersion failed", ex);
                    // Any exception from the check becomes CheckingDoneWithErrorState, set on the
                    // UI thread.
                    await Dispatcher.InvokeAsync(() =>
                        _stateMachine.SetState(new CheckingDoneWithErrorState(this, _stateMachine)));
                }
            });
        }

        public void OnUpdateComplete(bool result)
        {
            if (!result)
            {
                // A false result counts as a pause when the service reports IsPaused, and as a
                // failure otherwise.
                if (GameUpdateService.Instance.IsPaused)
                {
                    Logger.Info("Update paused by user");
                    _stateMachine.SetState(new PausedState(this, _stateMachine));
                }
                else
                {
                    Logger.Error("Update completed, reason failed");
                    _stateMachine.SetState(new PatchFailedState(this, _stateMachine));
                }
            }
            else
            {
                _stateMachine.SetState(new ReadyToLaunchState(this, _stateMachine));
            }
        }

        public void StartUpdate()
        {
            // 设置下载速度限制
            int kbPerSec = ConfigManager.UserSettings?.GetDownloadSpeed() ?? 0;
            // The speed limit is applied on every call, before both a fresh start and a resume, so
            // a changed setting takes effect the next time StartUpdate runs. It is 0 when there
            // are no user settings.
            GameUpdateService.Instance.DownloadLimitKbPerSec = kbPerSec;
            
            // 如果已经在运行，尝试恢复
            if (_updateRunning)
            {
                // A run is already in progress, so only the service is resumed; the existing
                // background task goes on with the work.
                GameUpdateService.Instance.Resume();
                // 依靠后台线程继续运行
                return;
            }

            _updateRunning = true;
            // Telemetry counters are zeroed and the start time is taken before the task starts, so
            // progress reports fill fresh counters.
            BeginUpdateTelemetry();
            // 后台线程执行更新
            _ = Task.Run(async () =>
            {
                try
                {
                    // Progress reports from this call reach OnUpdateProgress on the UI thread.
                    await GameUpdateService.Instance.ApplyUpdateAsync(_updateProgress);
                    // Telemetry is sent from the worker thread before returning to the UI thread.
                    ReportUpdateTelemetry(true, null);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The flag is cleared on the UI thread, the same thread where StartUpdate
                        // reads it.
                        _updateRunning = false;
                        OnUpdateComplete(true);
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error("StartUpdate failed", ex);
                    ReportUpdateTelemetry(false, ex.ToString());
                    // OnUpdateComplete(false) chooses PausedState or PatchFailedState, and the
                    // failure dialog is then shown.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _updateRunning = false;
                        OnUpdateComplete(false);
                        ShowUpdateFailure(ex);
                    });
                }
            });
        }

        private void ShowUpdateFailure(Exception exception)
        {
            try
            {
                // The resolver picks a text key from the exception, and errors while showing the
                // dialog are only logged.
                CustomMessageBox.Show(
                    UiText.GetText(UpdateFailureMessageResolver.GetMessageKey(exception)),
                    UiText.GetText("TEXT_UPDATE_FAILED_TITLE"),
                    MessageBoxButton.OK,
                    this);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to show update failure message", ex);
            }
        }

        private void BeginUpdateTelemetry()
        {
            UpdatePathPlan? plan = GameUpdateService.Instance.CurrentPlan;
            _updateStartedAt = DateTimeOffset.UtcNow;
            // Without an update plan, the installed version stands as the from-version and the
            // to-version is empty.
            _updateFromVersion = plan?.FromVersion ?? GameUpdateService.Instance.GetInstalledVersion();
            _updateToVersion = plan?.ToVersion ?? string.Empty;
            _updateDownloadedBytes = 0;
            _updatePeakBytesPerSecond = 0;
            _updateSpeedSampleTotal = 0;
            _updateSpeedSampleCount = 0;
        }

        private void ReportUpdateTelemetry(bool success, string? error)
        {
            // A negative duration, for example after the system clock moves back, is sent as 0.
            TimeSpan duration = DateTimeOffset.UtcNow - _updateStartedAt;
            // The average uses integer division over non-zero samples. For example, 1000 and 1501
            // give 2501 / 2 = 1250; no samples give 0.
            TelemetryService.ReportUpdateInBackground(new UpdateTelemetrySnapshot
            {
                FromVersion = _updateFromVersion,
                ToVersion = _updateToVersion,
                Success = success,
                DurationMilliseconds = Math.Max(0, (long)duration.TotalMilliseconds),
                DownloadedBytes = _updateDownloadedBytes,
                AverageBytesPerSecond = _updateSpeedSampleCount == 0 ? 0 : _updateSpeedSampleTotal / _updateSpeedSampleCount,
                PeakBytesPerSecond = _updatePeakBytesPerSecond,
                Error = error
            });
        }

        public void PauseUpdate()
        {
            // Only forwards to the service. PausedState is set later, when OnUpdateComplete sees
            // IsPaused.
            GameUpdateService.Instance.Pause();
        }

        /// <summary>
        /// Resume the paused download
        /// </summary>
        public void ResumeUpdate()
        {
            // Only forwards to the service; the paused background task continues its work.
            GameUpdateService.Instance.Resume();
        }

        /// <summary>
        /// Trigger check and update directly — used after login when game needs updating.
        /// </summary>
        public void TriggerCheckAndUpdate()
        {
            // Force state to CheckingDoneNewVersionState so HandleButtonClick goes to Update branch
            _stateMachine.SetState(new CheckingDoneNewVersionState(this, _stateMachine));
            // The state is set to CheckingDoneNewVersionState first, so this click takes that
            // state's path.
            _stateMachine.HandleButtonClick();
        }

        /// <summary>
        /// Static, so it finds the main window through Application.Current to read the cached
        /// server status. It returns null after showing a dialog on any refusal, and the started
        /// process otherwise.
        /// </summary>
        public static Process? LaunchGame()
        {
            string gameDir = GameMigrationService.GetEffectiveGameDirectory();
            // The executable is looked up in the effective game directory given by
            // GameMigrationService.
            string exePath = Path.Combine(gameDir, "PeldaRo.exe");
            try
            {
                var mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    // Double check server status before launch (cached state)
                    var serverStatus = mainWindow._lastServerStatus;
                    // Only a fetched status with Open false blocks the launch. With no status yet,
                    // the launch goes ahead. The server's message is shown if it has one, a
                    // default text otherwise.
                    if (serverStatus != null && !serverStatus.Open)
                    {
                        // Server is closed — show dialog
                        CustomMessageBox.Show(
                            string.IsNullOrEmpty(mainWindow._lastServerStatus.Message)
                                ? UiText.GetText("TEXT_SERVER_CLOSED")
                                : mainWindow._lastServerStatus.Message,
                            UiText.GetText("TEXT_TIPS"),
                            MessageBoxButton.OK);
                        return null;
                    }
                }
            }
            catch
            {
                /* ignore */
            }

            // A missing executable shows the path together with the repair hint.
            if (!File.Exists(exePath))
            {
                CustomMessageBox.Show(
                    $"{UiText.GetText("TEXT_ERROR_APPLICATION_NOT_FOUND")}：{exePath}{Environment.NewLine}{Environment.NewLine}{UiText.GetText("TEXT_LAUNCH_REPAIR_HINT")}",
                    UiText.GetText("TEXT_TIPS"),
                    MessageBoxButton.OK);
                return null;
            }

            // A running game is detected through the game's mutex, which allows only one instance.
            if (IsProcessRunning())
            {
                CustomMessageBox.Show(
                    UiText.GetText("TEXT_CANT_RUN_MULTI_INSTANCE"),
                    UiText.GetText("TEXT_TIPS"),
                    MessageBoxButton.OK);
                return null;
            }

            try
            {
                // The game starts through the shell with the game folder as working directory;
                // start errors show the exception message.
                return Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = gameDir,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(
                    $"{UiText.GetText("TEXT_ERROR_LAUNCH_APP_FAILED")}：{ex.Message}{Environment.NewLine}{Environment.NewLine}{UiText.GetText("TEXT_LAUNCH_REPAIR_HINT")}",
                    UiText.GetText("TEXT_ERROR"),
                    MessageBoxButton.OK);
                return null;
            }
        }

        private static bool IsProcessRunning()
        {
            return GameMutex.IsGameRunningUsingMutex();
        }

        private void ButtonMiniClick(object sender, RoutedEventArgs e)
        {
            // Only minimizes; the tray is used by the close button.
            WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Closing goes to the tray when MinimizeToTray is set and the icon exists. Otherwise it
        /// asks for confirmation if an update is running, then shuts the application down.
        /// </summary>
        private void ButtonCloseClick(object sender, RoutedEventArgs e)
        {
            // 最小化到托盘
            if (ConfigManager.UserSettings?.MinimizeToTray == true && _trayIcon is not null)
            {
                // Hidden, not closed, so the timers and the update keep running while the window
                // is in the tray.
                Visibility = Visibility.Hidden;
                _trayIcon.Visible = true;
            }
            else
            {
                // Check for updates
                if (LauncherStateManager.Instance.IsGameUpdating())
                {
                    // Any answer other than Yes keeps the launcher open.
                    var result = CustomMessageBox.Show(
                        UiText.GetText("TEXT_CONFIRM_EXIT_WHILE_PATCHING"),
                        UiText.GetText("TEXT_CONFIRM"),
                        MessageBoxButton.YesNo);

                    if (result != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                // Shutdown ends the application, which raises Closed on this window.
                Application.Current.Shutdown();
            }
        }
        private void ButtonSettingsClick(object sender, RoutedEventArgs e)
        {
            // Shown modally, centred on this window.
            var settingsWindow = new SettingsWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            settingsWindow.ShowDialog();
        }

        private void ButtonFeedbackClick(object sender, RoutedEventArgs e)
        {
            // Repeats the config check, so the window does not open even if the button was made
            // visible.
            if (ConfigManager.Config?.EnablePlayerFeedback != true)
            {
                return;
            }

            var feedbackWindow = new FeedbackWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            feedbackWindow.ShowDialog();
        }
        private async Task CheckServerStatusAsync()
        {
            try
            {
                string? url = null;
                try
                {
                    // A config error is logged and treated as no URL.
                    url = ConfigManager.Config?.ServerStateUrl;
                }
                catch (Exception ex)
                {
                    Logger.Error("Error fetching server status URL from config", ex);
                }

                if (string.IsNullOrWhiteSpace(url))
                {
                    Logger.Info("No ServerStateUrl configured; skipping server status check.");
                    return;
                }

                // Called from the minute timer on the UI thread; the fetch is awaited, so the UI
                // stays responsive.
                ServerStatus? serverStatus = await ServerStatusService.FetchStatusAsync(url);
                if (serverStatus != null)
                {
                    // A null response keeps the last known status instead of clearing it.
                    _lastServerStatus = serverStatus;
                    Logger.Info($"Fetched server status: open={serverStatus.Open} message={serverStatus.Message}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error checking server status", ex);
            }
        }

        #region UI Update

        /// <summary>
        /// Phase text is drawn first, and UpdateUiProgress may then add animated dots to it during
        /// Applying and Verifying.
        /// </summary>
        protected void UpdateUiState()
        {
            UpdatePatchPhaseDisplay();
            UpdateUiProgress();



        }

        protected void UpdateUiProgress()
        {
            // With no report yet, the else branch clears the texts and the bar.
            if (null != _lastResponse)
            {
                // Indeterminate phases should not show byte/percent progress
                bool isIndeterminate = _lastResponse.Phase == UpdatePhase.Applying
                                       || _lastResponse.Phase == UpdatePhase.Verifying;

                // Hide percent/progress controls during indeterminate phases
                SetProgressDetailsVisible(!isIndeterminate);

                // Applying and Verifying have no byte progress, so only the phase text with 0 to 3
                // dots is shown.
                if (isIndeterminate)
                {
                    // Keep left-time but render it as a small processing animation in the progress area
                    SetLeftTimeVisible(true);
                    // During Applying and Verifying the time-left field shows a fixed text instead
                    // of an ETA.
                    TextLeftTime.Text = UiText.GetText("TEXT_PATCH_ESTIMATED_TIME");

                    // Show phase label with trailing animated dots (0..3) to indicate processing
                    TextPhase.Text = _lastPatchStatus + new string('.', _processingAnimationFrame);
                    // Frames run 0, 1, 2, 3, 0, so with the 800 ms tick one full cycle takes 3.2
                    // seconds.
                    _processingAnimationFrame = (_processingAnimationFrame + 1) % 4;
                }
                else
                {
                    double percent = _lastResponse.Percentage;
                    // The percent sign comes before the number, with two decimals, so 12.5 shows
                    // "%12.50".
                    TextPercent.Text = $"%{percent:F2}";
                    PatchProgress.Value = percent;
                    if (_lastResponse.Eta.HasValue)
                    {
                        var span = _lastResponse.Eta.Value;
                        // Whole hours come from TotalHours, so 1 day, 2 hours, 5 minutes and 9
                        // seconds shows "26:05:09".
                        TextLeftTime.Text = $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
                    }
                    else
                    {
                        TextLeftTime.Text = "--:--:--";
                    }
                    // Done and total sizes are formatted once and reused by the paused,
                    // downloading and fallback branches.
                    string done = BytesToShortSizeString(_lastResponse.DownloadedBytes);
                    string total = BytesToShortSizeString(_lastResponse.TotalBytes);
                    if (_lastResponse.IsPaused)
                    {
                        // Show paused state
                        TextProgress.Text = done + "/" + total;
                    }
                    else if (_lastResponse.Phase == UpdatePhase.Downloading)
                    {
                        // Shows the speed first, for example "1.50MB/S (300.00MB/1.20GB)".
                        string networkSpeed = BytesToShortSizeString(_lastResponse.BytesPerSecond);
                        TextProgress.Text = $"{networkSpeed}/S ({done}/{total})";
                    }
                    else if (IsProcessingAnimationPhase(_lastResponse.Phase))
                    {
                        // Cycle through 1, 2, 3 dots
                        _processingAnimationFrame = (_processingAnimationFrame % 3) + 1;
                        // The line above moved the frame through 1, 2, 3, 1, so at least one dot
                        // is always shown.
                        TextProgress.Text = new string('.', _processingAnimationFrame);
                        
                    }
                    else
                    {
                        // Keep existing/default status if no bps info available
                        TextProgress.Text = done + "/" + total;
                    }
                }
            }
            else
            {
                // Clears the texts and the bar while no report has arrived.
                TextPhase.Text = "";
                TextProgress.Text = "";
                TextPercent.Text = "";
                PatchProgress.Value = 0;
            }
        }

        private void SetProgressDetailsVisible(bool visible)
        {
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            TextPercent.Visibility = visibility;
            PatchProgress.Visibility = visibility;
            SetLeftTimeVisible(visible);
            // The icons are looked up by name in the panel's name scope; a name that is not found
            // is skipped.
            if (PatchDetailPanel.FindName("ImageDownloadProgress") is FrameworkElement pic)
                pic.Visibility = visibility;
            TextProgress.Visibility = visibility;
        }

        private void SetLeftTimeVisible(bool visible)
        {
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (PatchDetailPanel.FindName("ImageLeftTime") is FrameworkElement leftTimeIcon)
                leftTimeIcon.Visibility = visibility;
            TextLeftTime.Visibility = visibility;
        }

        protected void UpdatePatchPhaseDisplay()
        {
            // Without a report the phase text is left as it is; UpdateUiProgress clears it in that
            // case.
            if (null == _lastResponse) return;
            TextPhase.Text = _lastPatchStatus;
        }

        private static string PhaseToText(UpdatePhase phase)
        {
            // Cancelled shows the same text as Paused, and an unknown phase falls back to its enum
            // name.
            return phase switch
            {
                UpdatePhase.Preparing => UiText.GetText("TEXT_STATE_UPDATE_PREPARING"),
                UpdatePhase.Downloading => UiText.GetText("TEXT_STATE_UPDATE_DOWNLOADING"),
                UpdatePhase.Applying => UiText.GetText("TEXT_STATE_UPDATE_APPLYING"),
                UpdatePhase.Verifying => UiText.GetText("TEXT_STATE_UPDATE_VERIFYING"),
                UpdatePhase.Cleanup => UiText.GetText("TEXT_STATE_UPDATE_CLEANUP"),
                UpdatePhase.Paused => UiText.GetText("TEXT_STATE_PAUSED"),
                UpdatePhase.Completed => UiText.GetText("TEXT_STATE_PATCH_DONE"),
                UpdatePhase.Cancelled => UiText.GetText("TEXT_STATE_PAUSED"),
                UpdatePhase.Failed => UiText.GetText("TEXT_STATE_FAILED"),
                _ => phase.ToString()
            };
        }

        /// <summary>
        /// These phases show animated dots instead of a speed. Applying and Verifying are caught
        /// earlier as indeterminate, so here only Preparing and Cleanup reach the dots.
        /// </summary>
        private static bool IsProcessingAnimationPhase(UpdatePhase phase)
        {
            return phase == UpdatePhase.Preparing
                || phase == UpdatePhase.Applying
                || phase == UpdatePhase.Verifying
                || phase == UpdatePhase.Cleanup;
        }

        /// <summary>
        /// Shows or hides the whole progress panel. Loaded hides it at start.
        /// </summary>
        public void UpdatePatchDetailVisible(bool visible)
        {
            PatchDetailPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 字节数转换为简短的大小文本（B/KB/MB/GB）
        /// </summary>
        private static string BytesToShortSizeString(long bytes)
        {
            // Units step at 1024. For example, 1023 gives "1023B", 1536 gives "1.50KB", and
            // 1572864 gives "1.50MB".
            if (bytes < 1024)
                return $"{bytes}B";
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024d:F2}KB";
            if (bytes < 1024L * 1024 * 1024)
                return $"{bytes / (1024d * 1024):F2}MB";
            return $"{bytes / (1024d * 1024 * 1024):F2}GB";
        }
        #endregion

        #region 新闻和轮播
        private void NewsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }


        /// <summary>
        /// 将接口返回的新闻项转换为界面使用的新闻模型
        /// </summary>
        internal static NewsItemModel ToNewsItemModel(NewsItem src, string defaultType)
        {
            // The base host comes from config, with a fixed fallback. A photo path starting with
            // "/" is joined to the host with its trailing slash trimmed, so "/img/a.png" gets
            // exactly one slash after the host.
            var baseHost = ConfigManager.Config?.BaseHost ?? "http://cms.example";
            var photoUrl = src.Photo ?? string.Empty;
            if (!string.IsNullOrEmpty(photoUrl) && photoUrl.StartsWith('/'))
            {
                photoUrl = baseHost.TrimEnd('/') + photoUrl;
            }
            // The summary is SeoDes if it is not empty, else Detail if it is not empty, else
            // Content.
            var summary = !string.IsNullOrEmpty(src.SeoDes) ? src.SeoDes :
                          (!string.IsNullOrEmpty(src.Detail) ? src.Detail : src.Content);

            // The Id becomes a string so ParseNewsData can deduplicate by it, and null fields
            // become empty strings.
            return new NewsItemModel
            {
                Id = src.Id.ToString(),
                Title = src.Title ?? string.Empty,
                Summary = summary ?? string.Empty,
                PublishDate = src.ShowTime ?? string.Empty,
                ImageUrl = photoUrl ?? string.Empty,
                LinkUrl = src.Url ?? string.Empty,
                Type = defaultType
            };
        }
        #endregion

    }
}
