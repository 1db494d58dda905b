/*
 * Keeps one launcher-wide state worked out from several checks, in priority order: whether the
 * game is running, whether a patch is in progress, and the repair and migration flags that callers
 * set. UpdateState recomputes the state on demand. The private setter raises StateChanged and logs
 * only when the value actually changes. Patch progress comes from a patch state machine once
 * SetPatchStateMachine has supplied one, and before that from the main window's patch panel.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using SolreLia.Scripts.Log;

namespace SolreLia.Scripts.Utils
{
    public class LauncherStateManager
    {
        private static LauncherStateManager _instance;
        /// <summary>
        /// Created on first access and reused afterwards, so every caller shares the same state,
        /// flags and event subscribers.
        /// </summary>
        public static LauncherStateManager Instance => _instance ??= new LauncherStateManager();

        public event EventHandler<LauncherState> StateChanged;

        private LauncherState _currentState;
        public LauncherState CurrentState
        {
            get => _currentState;
            private set
            {
                // Recomputing to the same value neither raises the event nor logs, so UpdateState
                // can be called freely.
                if (_currentState != value)
                {
                    _currentState = value;
                    StateChanged?.Invoke(this, value);
                    Logger.Info($"Launcher state changed to: {value}");
                }
            }
        }

        // 额外的状态跟踪
        private bool _isRepairing = false;
        private bool _isMigrating = false;
        
        // 补丁状态机引用
        private Scripts.StateMachine.PatchStateMachine _patchStateMachine;

        /// <summary>
        /// The first matching condition wins. For example, with the repair flag set while the game
        /// is running, the state stays GameRunning and becomes GameRepairing only once the game
        /// exits and no patch is active.
        /// </summary>
        public void UpdateState()
        {
            if (IsGameRunning())
                CurrentState = LauncherState.GameRunning;
            else if (IsGameUpdating())
                CurrentState = LauncherState.GameUpdating;
            else if (_isRepairing)
                CurrentState = LauncherState.GameRepairing;
            else if (_isMigrating)
                CurrentState = LauncherState.GameMigrating;
            else
                CurrentState = LauncherState.None;
        }
        
        // 检测游戏是否正在运行
        public bool IsGameRunning()
        {
            // Delegates to GameMutex rather than the private mutex check below.
            return GameMutex.IsGameRunningUsingMutex();
        }
        
        // 使用Mutex检查游戏是否运行（更可靠的方法）
        private bool IsGameRunningUsingMutex()
        {
            bool gameIsRunning = false;
            
            // 使用与GameMutex相同的互斥锁名称
            try
            {
                // 尝试打开现有的全局互斥锁，如果游戏正在运行，这个操作会成功
                Mutex mutex = null;
                try
                {
                    // OpenExisting throws WaitHandleCannotBeOpenedException when no process has
                    // created this named mutex, and that is returned as not running.
                    mutex = Mutex.OpenExisting("Global\\_EvvaVio_PeldaRo_Unique_Mutex");
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // 如果没有找到互斥锁，说明游戏没有运行
                    return false;
                }
                
                // 尝试获取互斥锁（不等待）
                bool mutexAcquired = false;
                try
                {
                    // A zero timeout makes this a non-blocking probe: it succeeds only if no other
                    // process currently owns the mutex.
                    mutexAcquired = mutex.WaitOne(0, false);
                }
                catch (AbandonedMutexException)
                {
                    // 如果获取到被遗弃的互斥锁，说明游戏已经不再运行
                    mutexAcquired = true;
                }
                
                // An abandoned mutex counts as acquired, so in either case ownership is released
                // at once and the probe leaves the mutex free.
                if (mutexAcquired)
                {
                    // 如果成功获取到互斥锁，说明游戏没有运行
                    try { mutex.ReleaseMutex(); } catch { }
                    gameIsRunning = false;
                }
                else
                {
                    // 如果无法获取互斥锁，说明游戏正在运行
                    gameIsRunning = true;
                }
                
                mutex.Dispose();
            }
            catch (Exception ex)
            {
                // Any other failure, such as access being denied on OpenExisting, falls back to
                // looking for PeldaRo.exe in the launcher's own base directory.
                Logger.Error("Error checking game running state using mutex", ex);
                
                // 如果使用Mutex检查失败，回退到进程名检查
                string gameExecutablePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PeldaRo.exe");
                gameIsRunning = IsProcessRunning(gameExecutablePath);
            }
            
            return gameIsRunning;
        }

        /// <summary>
        /// With a patch state machine, updating means its current state is checking, patching or
        /// paused. Without one, the result depends on the patch panel's visibility, and it is false
        /// when the main window is not a MainWindow.
        /// </summary>
        public bool IsGameUpdating()
        {
            // 如果有补丁状态机，根据其状态判断是否正在更新
            if (_patchStateMachine != null)
            {
                var currentState = _patchStateMachine.CurrentState;
                
                // 判断是否处于正在补丁中的状态（检查、下载、应用等阶段）
                return currentState is Scripts.StateMachine.CheckingState || 
                       currentState is Scripts.StateMachine.PatchingState ||
                       currentState is Scripts.StateMachine.PausedState;
            }
            
            // 回退到原来的UI检查方案（兼容性考虑）
            var mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null) return false;

            // 检查补丁详情面板是否可见
            var patchPanel = mainWindow.PatchDetailPanel;
            return patchPanel.Visibility == Visibility.Visible;
        }
        
        // 手动设置修复状态
        public void SetRepairing(bool isRepairing)
        {
            // The flag only shows in the state when no running game or active patch takes
            // priority.
            _isRepairing = isRepairing;
            UpdateState();
        }

        // 手动设置迁移状态
        public void SetMigrating(bool isMigrating)
        {
            // Like the repair flag, this is outranked by the repair flag and by higher-priority
            // conditions.
            _isMigrating = isMigrating;
            UpdateState();
        }
        
        // 设置补丁状态机引用
        public void SetPatchStateMachine(Scripts.StateMachine.PatchStateMachine patchStateMachine)
        {
            // Does not recompute the state, so the new machine is consulted on the next
            // UpdateState call.
            _patchStateMachine = patchStateMachine;
        }

        // 检查指定路径的进程是否正在运行
        private bool IsProcessRunning(string executablePath)
        {
            string processName = System.IO.Path.GetFileNameWithoutExtension(executablePath);
            if (string.IsNullOrEmpty(processName)) return false;

            // A process counts only if both its name and its full module path match, so a
            // same-named executable elsewhere is ignored. Processes whose MainModule cannot be
            // read are skipped, and each one is disposed in the finally block.
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    // 检查进程路径是否匹配
                    if (string.Equals(process.MainModule?.FileName, executablePath, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Dispose();
                        return true;
                    }
                }
                catch
                {
                    // 忽略权限不足等错误
                    continue;
                }
                finally
                {
                    process.Dispose();
                }
            }
            return false;
        }
    }
}
