/*
 * Allows only one running instance by holding a named system mutex. On startup it then sets up
 * logging, loads configuration, picks the UI language from the saved setting, hooks unhandled
 * dispatcher exceptions and runs a launcher self-update check before showing the main window. The
 * language is resolved only after configuration loads. An update request shuts the app down before
 * any window is created. The mutex is released on exit.
 */
using System;
using System.Windows;
using SolreLia.Scripts;
using SolreLia.Scripts.Config;
using SolreLia.Scripts.Localization;
using SolreLia.Scripts.Log;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace SolreLia
{
    public partial class App : Application
    {
        /// <summary>
        /// Set only while this process owns the mutex; a second instance leaves it null.
        /// </summary>
        private static System.Threading.Mutex? _sMutex;

        private static void App_DispatcherUnhandledException(object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.Error("未处理的异常", e.Exception);
            // Marking the exception handled keeps the dispatcher running after it is logged.
            e.Handled = true; // 尝试阻止崩溃
        }

        private static bool CheckUniqueInstance()
        {
            var mutexName = "SolreLia_Unique_Mutex_Name_123456789";
            // Passing true requests initial ownership; createdNew is false when another process
            // already created this name.
            _sMutex = new System.Threading.Mutex(true, mutexName, out var createdNew);
            if (!createdNew)
            {
                _sMutex.Dispose();
                _sMutex = null;
            }
            return createdNew;
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            if (!CheckUniqueInstance())
            {
                MessageBox.Show("程序已经在运行了！");
                Current.Shutdown();
                return;
            }

            // 初始化日志系统
            Logger.Initialize();

            // 初始化配置系统
            await ConfigManager.InitializeAsync();

            // 启动语言管理 (根据解析到的缓存语言初始化)
            var langCode = LocalizationManager.ResolveLanguageCode(ConfigManager.UserSettings?.Language);
            LocalizationManager.Instance.Initialize(langCode);

            // 全局异常捕获
            Current.DispatcherUnhandledException += App_DispatcherUnhandledException;

            Logger.Info("=========== 应用程序启动 ===========");
            Logger.Info(UiText.GetText("TEXT_STATE_NONE"));

            var updateRequested = await LauncherUpdateChecker.CheckAndLaunchUpdaterAsync();
            if (updateRequested)
            {
                Logger.Info("Launcher 自更新检查要求退出当前进程");
                Current.Shutdown();
                return;
            }

            // 创建并显示启动界面
            var startupWindow = new MainWindow();
            startupWindow.Show();

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The null check skips the release when this instance never owned the mutex.
            _sMutex?.ReleaseMutex();
            _sMutex = null;

            base.OnExit(e);
        }
    }
}
