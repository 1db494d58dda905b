/*
 * Implements the launcher's single action button as a state pattern. PatchStateMachine holds one
 * current IPatchState, and each state supplies the button caption, whether the button is enabled,
 * and what a click does. A click goes through PatchStateMachine.HandleButtonClick, which disables
 * the button and lets the current state choose the next state through SetState. That call is
 * usually followed by a MainWindow call that starts, pauses or resumes work. SetState runs OnExit
 * on the old state, OnEnter on the new one, and then refreshes the button and the detail panel.
 * GameRunningState watches the launched game process and, when it exits, retries the launch,
 * reports a failure or returns to the ready state from a background task marshalled back onto the
 * UI dispatcher.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolreLia.Scripts.Localization;
using SolreLia.Scripts.Log;

namespace SolreLia.Scripts.StateMachine;

/// <summary>
/// 补丁更新状态基类，提供窗口上下文与状态机引用。
/// </summary>
public abstract class BasePatchState(MainWindow context, PatchStateMachine stateMachine) : IPatchState
{
    /// <summary>
    /// Window the state reads flags from and starts work on; every state constructed here passes
    /// the same Context and StateMachine on to its successor.
    /// </summary>
    protected readonly MainWindow Context = context;
    protected readonly PatchStateMachine StateMachine = stateMachine;

    public abstract string GetStateText();

    public abstract string GetOperateText();

    public abstract bool IsButtonEnabled();

    public abstract void HandleButtonClick();

    public virtual void OnEnter()
    {
        Logger.Info($"Entering state: {GetType().Name}");
    }

    public virtual void OnExit()
    {
        Logger.Info($"Exiting state: {GetType().Name}");
    }
}

/// <summary>
/// 检测到新版本状态。
/// </summary>
public class CheckingDoneNewVersionState(MainWindow context, PatchStateMachine stateMachine)
    : BasePatchState(context, stateMachine)
{
    public override string GetStateText() => UiText.GetText("TEXT_STATE_NEW_VERSION");

    public override string GetOperateText() => UiText.GetText("TEXT_OPERATE_UPDATE");

    public override bool IsButtonEnabled() => true;

    public override void HandleButtonClick()
    {
        // The state is switched before StartUpdate, so the machine is already PatchingState, with
        // its caption shown, while the update starts; UpdateUi keeps that button disabled until
        // MainWindow reports an active download.
        StateMachine.SetState(new PatchingState(Context, StateMachine));
        Context.StartUpdate();
    }
}

/// <summary>
/// 检查完成但出错状态。
/// </summary>
public class CheckingDoneWithErrorState(MainWindow context, PatchStateMachine stateMachine)
    : BasePatchState(context, stateMachine)
{
    public override string GetStateText() => UiText.GetText("TEXT_STATE_CHECKING_FAILED");

    public override string GetOperateText() => UiText.GetText("TEXT_OPERATE_RETRY");

    public override bool IsButtonEnabled() => true;

    public override void HandleButtonClick()
    {
        // Same order as the update path: CheckingState, whose button is disabled, becomes current
        // before the check starts.
        StateMachine.SetState(new CheckingState(Context, StateMachine));
        Context.StartCheckVersion();
    }
}

/// <summary>
/// 正在检查状态。
/// </summary>
public class CheckingState(MainWindow context, PatchStateMachine stateMachine)
    : BasePatchState(context, stateMachine)
{
    public override string GetStateText() => UiText.GetText("TEXT_STATE_CHECKING");

    public override string GetOperateText() => UiText.GetText("TEXT_OPERATE_CHECKING");

    public override bool IsButtonEnabled() => false;

    public override void HandleButtonClick() { }
}

/// <summary>
/// 游戏正在运行状态。
/// </summary>
public class GameRunningState : BasePatchState
{
    /// <summary>
    /// Includes the first launch, so a process that keeps dying during startup gets at most two
    /// retries.
    /// </summary>
    private const int MaxLaunchAttempts = 3;
    /// <summary>
    /// An exit sooner than this after construction counts as a startup failure; a later exit is
    /// treated as a normal game shutdown.
    /// </summary>
    private static readonly TimeSpan StartupFailureWindow = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How long to poll for the game mutex after the tracked process exits before deciding that no
    /// other process took over.
    /// </summary>
    private static readonly TimeSpan MutexHandoffGracePeriod = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    private readonly System.Diagnostics.Process _gameProcess;
    private readonly int _launchAttempt;
    /// <summary>
    /// Taken when the state is constructed, not in OnEnter, so runDuration also covers the time
    /// between creating and entering the state.
    /// </summary>
    private readonly long _startedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
    /// <summary>
    /// 0 until an exit has been handled; it is set atomically to 1 so that the exit is handled
    /// once.
    /// </summary>
    private int _exitHandled;

    public GameRunningState(MainWindow context, PatchStateMachine stateMachine, System.Diagnostics.Process gameProcess, int launchAttempt = 1)
        : base(context, stateMachine)
    {
        _gameProcess = gameProcess;
        _launchAttempt = launchAttempt;
    }

    public override string GetStateText() => UiText.GetText("TEXT_STATE_GAME_RUNNING");

    public override string GetOperateText() => UiText.GetText("TEXT_OPERATE_GAME_RUNNING");

    public override bool IsButtonEnabled() => false;

    public override void OnEnter()
    {
        base.OnEnter();
        Logger.Info($"Game launch attempt {_launchAttempt}/{MaxLaunchAttempts} started, PID={_gameProcess.Id}.");
        // Process raises Exited only when EnableRaisingEvents is true.
        _gameProcess.EnableRaisingEvents = true;
        _gameProcess.Exited += OnGameExited;
        // Covers a process that exited before the handler was attached; if Exited fires as well,
        // _exitHandled lets only the first call through.
        if (_gameProcess.HasExited)
        {
            OnGameExited(this, EventArgs.Empty);
        }
    }

    public override void OnExit()
    {
        // Unsubscribing first stops this instance from receiving further Exited calls; after
        // Dispose, Process members may throw, and TryGetExitCode and TryGetProcessId turn that
        // into null.
        _gameProcess.Exited -= OnGameExited;
        _gameProcess.Dispose();
        base.OnExit();
    }

    private void OnGameExited(object? sender, EventArgs e)
    {
        if (Interlocked.Exchange(ref _exitHandled, 1) != 0)
        {
            return;
        }

        var runDuration = System.Diagnostics.Stopwatch.GetElapsedTime(_startedTimestamp);
        var exitCode = TryGetExitCode();
        Logger.Info($"Game process exited, PID={TryGetProcessId()}, exitCode={exitCode?.ToString() ?? "unknown"}, " +
                    $"runDuration={runDuration.TotalMilliseconds:0}ms, launchAttempt={_launchAttempt}/{MaxLaunchAttempts}.");
        // Moves the exit handling off the calling thread, which can be the UI thread when OnEnter
        // calls this directly, because the mutex wait can last as long as the game runs; the task
        // is discarded, so results surface only as logs and state changes.
        _ = Task.Run(() => HandleGameExitAsync(runDuration, exitCode));
    }

    private async Task HandleGameExitAsync(TimeSpan runDuration, int? exitCode)
    {
        // The tracked process may hand off to another process and exit while the actual
        // game process keeps the game mutex. Keep this state active until that handed-off
        // process releases the mutex.
        if (await WaitForMutexAsync(expectedRunning: true, timeout: MutexHandoffGracePeriod))
        {
            Logger.Info("Tracked process exited but the game mutex is held; monitoring the handed-off game process.");
            await WaitForMutexAsync(expectedRunning: false, timeout: Timeout.InfiniteTimeSpan);
            Logger.Info("Handed-off game process released the mutex, restoring launch button.");
            await RestoreReadyStateAsync();
            return;
        }

        // Example: an exit 4 s after launch on attempt 1 retries as attempt 2; the same exit on
        // attempt 3 falls through to the failure dialog; an exit after 20 s on any attempt
        // restores the ready state.
        if (runDuration < StartupFailureWindow && _launchAttempt < MaxLaunchAttempts)
        {
            Logger.Warn($"Game exited during startup with exitCode={exitCode?.ToString() ?? "unknown"}; " +
                        $"retrying launch after {RetryDelay.TotalMilliseconds:0}ms.");
            await Task.Delay(RetryDelay);
            await RetryLaunchAsync();
            return;
        }

        if (runDuration < StartupFailureWindow)
        {
            Logger.Error($"Game failed to stay running after {MaxLaunchAttempts} attempts; " +
                         $"lastExitCode={exitCode?.ToString() ?? "unknown"}.");
            await ShowLaunchFailureAsync();
            return;
        }

        await RestoreReadyStateAsync();
    }

    private async Task RetryLaunchAsync()
    {
        // Without an application dispatcher there is no UI thread to change state on, so no retry
        // happens.
        if (System.Windows.Application.Current?.Dispatcher == null)
        {
            return;
        }

        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The machine may have moved to another state while this task waited; only the
            // instance that is still current may launch again.
            if (StateMachine.CurrentState != this)
            {
                return;
            }

            // A null process leads straight to the ready state, with no further attempt counted.
            var retryProcess = MainWindow.LaunchGame();
            if (retryProcess != null)
            {
                // SetState runs this state's OnExit, which disposes this attempt's Process, and
                // the new state carries the incremented attempt number.
                StateMachine.SetState(new GameRunningState(Context, StateMachine, retryProcess, _launchAttempt + 1));
            }
            else
            {
                StateMachine.SetState(new ReadyToLaunchState(Context, StateMachine));
            }
        });
    }

    private async Task ShowLaunchFailureAsync()
    {
        if (System.Windows.Application.Current?.Dispatcher == null)
        {
            return;
        }

        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (StateMachine.CurrentState != this)
            {
                return;
            }

            // The state is restored before the dialog is shown, so the launch button is already
            // back when the message appears.
            StateMachine.SetState(new ReadyToLaunchState(Context, StateMachine));
            UI.CustomMessageBox.Show(
                UiText.GetText("TEXT_GAME_EXITED_DURING_LAUNCH") + Environment.NewLine + Environment.NewLine +
                UiText.GetText("TEXT_LAUNCH_REPAIR_HINT"),
                UiText.GetText("TEXT_ERROR_LAUNCH_APP_FAILED"),
                System.Windows.MessageBoxButton.OK,
                Context);
        });
    }

    private async Task RestoreReadyStateAsync()
    {
        if (System.Windows.Application.Current?.Dispatcher == null)
        {
            return;
        }

        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Only the still-current instance moves to ready, so a stale GameRunningState leaves
            // newer states untouched.
            if (StateMachine.CurrentState == this)
            {
                StateMachine.SetState(new ReadyToLaunchState(Context, StateMachine));
            }
        });
    }

    /// <summary>
    /// Polls the mutex every 200 ms and returns true as soon as its running state equals
    /// expectedRunning, or false once timeout has elapsed; for example, a 3 s timeout gives about
    /// 15 checks. With Timeout.InfiniteTimeSpan the loop runs until the state matches and never
    /// returns false.
    /// </summary>
    private static async Task<bool> WaitForMutexAsync(bool expectedRunning, TimeSpan timeout)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        while (timeout == Timeout.InfiniteTimeSpan ||
               System.Diagnostics.Stopwatch.GetElapsedTime(started) < timeout)
        {
            if (Utils.GameMutex.IsGameRunningUsingMutex() == expectedRunning)
            {
                return true;
            }

            await Task.Delay(200);
        }

        return false;
    }

    /// <summary>
    /// ExitCode throws when the process has not exited or its handle is unavailable; the caller
    /// then logs the exit code as unknown.
    /// </summary>
    private int? TryGetExitCode()
    {
        try
        {
            return _gameProcess.ExitCode;
        }
        catch
        {
            return null;
        }
    }

    private int? TryGetProcessId()
    {
        try
        {
            return _gameProcess.Id;
        }
        catch
        {
            return null;
        }
    }

    public override void HandleButtonClick() { }
}

/// <summary>
/// 未开始状态。
/// </summary>
public class NoneState(MainWindow context, PatchStateMachine stateMachine)
    : BasePatchState(context, stateMachine)
{
    public override string GetStateText() => UiText.GetText("TEXT_STATE_NONE");

    public override string GetOperateText() => UiText.GetText("TEXT_OPERATE_START_CHECK");

    public override bool IsButtonEnabled() => true;

    public override void HandleButtonClick()
    {
        StateMachine.SetState(new CheckingState(Context, StateMachine));
        Context.StartCheckVersion();
    }
}

/// <summary>
/// 补丁更新失败状态。
/// </summary>
public class PatchFailedState(MainWindow context, PatchStateMachine stateMachine)
    : BasePatchState(context, stateMachine)
{
    public override string GetStateText() => UiText.GetText("TEXT_STATE_FAILED");

    public override string GetOperateText() => UiText.GetText("TEXT_OPERATE_RETRY");

    public override bool IsButtonEnabled() => true;

    public override void HandleButtonClick()
    {
        StateMachine.SetState(new PatchingState(Context, StateMachine));
        Context.StartUpdate();
    }
}

/// <summary>
/// 正在更新状态。
/// </summary>
public class PatchingState(MainWindow context, PatchStateMachine stateMachine)
    : BasePatchState(context, stateMachine)
{
    public override string GetStateText() => UiText.GetText("TEXT_STATE_PATCHING");

    public override string GetOperateText() => UiText.GetText("TEXT_OPERATE_PAUSE");

    public override bool IsButtonEnabled() => true;

    /// <summary>
    /// PauseUpdate runs first; the switch to PausedState happens only if it returns without
    /// throwing, and otherwise the state stays PatchingState and the error is logged.
    /// </summary>
    public override void HandleButtonClick()
    {
        try
        {
            Context.PauseUpdate();
            StateMachine.SetState(new PausedState(Context, StateMachine));
        }
        catch (Exception ex)
        {
            Logger.Error("PauseUpdate failed", ex);
        }
    }
}

/// <summary>
/// 补丁更新状态机。
/// </summary>
public class PatchStateMachine
{
    private IPatchState _currentState;
    private readonly MainWindow _context;

    public PatchStateMachine(MainWindow context)
    {
        _context = context;
        // The initial state gets no OnEnter call and the UI is not refreshed here, so UpdateUi
        // must be called before the button reflects NoneState.
        _currentState = new NoneState(_context, this);
    }

    public IPatchState CurrentState => _currentState;

    public void SetState(IPatchState state)
    {
        // The old state's OnExit runs before the new OnEnter, so GameRunningState releases its
        // process before a successor starts; UpdateUi runs last so the button shows the new state.
        _currentState.OnExit();
        _currentState = state;
        _currentState.OnEnter();
        UpdateUi();
    }

    public void UpdateUi()
    {
        _context.ButtonPatch.Content = _currentState.GetOperateText();

        if (_currentState is PatchingState)
        {
            // While patching, the pause button is enabled only when MainWindow reports an active
            // download; it stays off until a download is under way and UpdateUi runs again.
            _context.ButtonPatch.IsEnabled = _context.IsCurrentlyDownloading && _currentState.IsButtonEnabled();
        }
        else
        {
            _context.ButtonPatch.IsEnabled = _currentState.IsButtonEnabled();
        }

        // Progress detail stays visible in both the patching and the paused state.
        var shouldShowDetail = _currentState is PatchingState or PausedState;
        _context.UpdatePatchDetailVisible(shouldShowDetail);
    }

    public void HandleButtonClick()
    {
        // Disabled before dispatch so that repeated clicks do nothing; the next SetState
        // re-enables it through UpdateUi, and a click that ends without SetState leaves it
        // disabled.
        _context.ButtonPatch.IsEnabled = false;
        _currentState.HandleButtonClick();
    }
}

/// <summary>
/// 用户暂停状态。
/// </summary>
public class PausedState(MainWindow context, PatchStateMachine stateMachine)
    : BasePatchState(context, stateMachine)
{
    public override string GetStateText() => UiText.GetText("TEXT_STATE_PAUSED");

    public override string GetOperateText() => UiText.GetText("TEXT_OPERATE_CONTINUE");

    public override bool IsButtonEnabled() => true;

    public override void HandleButtonClick()
    {
        try
        {
            Logger.Info("继续下载...");
            // Switch first so that the pause caption shows; if StartUpdate throws, the machine
            // moves on to PatchFailedState, whose button offers a retry.
            StateMachine.SetState(new PatchingState(Context, StateMachine));
            Context.StartUpdate();
        }
        catch (Exception ex)
        {
            Logger.Error("Resume update failed", ex);
            StateMachine.SetState(new PatchFailedState(Context, StateMachine));
        }
    }
}
