/*
 * The state shown once patching is done, whose button checks the game version again before
 * launching. HandleButtonClick sets a guard flag, runs the check on a worker thread with a
 * 30-second token, and hands the result back to the UI thread through the dispatcher.
 * OnRecheckComplete or OnRecheckError then clears the flag. If this state is still current, it
 * launches the game, moves to the new-version state, or moves to the error state and shows a
 * message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SolreLia.Scripts.Log;
using SolreLia.Scripts.Localization;
using SolreLia.Scripts.UI;
using SolreLia.Scripts.Update;

namespace SolreLia.Scripts.StateMachine
{
    public class ReadyToLaunchState : BasePatchState
    {
        private static readonly TimeSpan LaunchVersionCheckTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Blocks repeat clicks while a check is running; it is cleared only in the two dispatcher
        /// callbacks.
        /// </summary>
        private bool _isRecheckingVersion;

        public ReadyToLaunchState(MainWindow context, PatchStateMachine stateMachine)
            : base(context, stateMachine)
        {
        }

        public override string GetStateText()
        {
            return UiText.GetText("TEXT_STATE_PATCH_DONE");
        }

        public override string GetOperateText()
        {
            return UiText.GetText("TEXT_OPERATE_LAUNCH");
        }

        public override bool IsButtonEnabled()
        {
            return true;
        }

        public override void HandleButtonClick()
        {
            if (_isRecheckingVersion)
            {
                return;
            }

            _isRecheckingVersion = true;
            // The task is discarded, so every exception has to be caught inside it and routed to
            // OnRecheckError.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var timeout = new CancellationTokenSource(LaunchVersionCheckTimeout);
                    // If the 30-second token cancels and the check throws, the catch sends the
                    // failure to the error path.
                    var isUpToDate = await GameUpdateService.Instance.CheckForUpdatesAsync(timeout.Token);
                    await Context.Dispatcher.InvokeAsync(() => OnRecheckComplete(isUpToDate));
                }
                catch (Exception ex)
                {
                    await Context.Dispatcher.InvokeAsync(() => OnRecheckError(ex));
                }
            });
        }

        private void OnRecheckComplete(bool isUpToDate)
        {
            _isRecheckingVersion = false;
            // The state machine may have moved on during the check; the flag is reset first, and
            // the stale result is then ignored.
            if (!ReferenceEquals(StateMachine.CurrentState, this))
            {
                return;
            }

            if (isUpToDate)
            {
                LaunchAndTransition();
            }
            else
            {
                StateMachine.SetState(new CheckingDoneNewVersionState(Context, StateMachine));
            }
        }

        private void OnRecheckError(Exception ex)
        {
            _isRecheckingVersion = false;
            Logger.Error("Game version recheck before launch failed", ex);
            if (!ReferenceEquals(StateMachine.CurrentState, this))
            {
                return;
            }

            // If we can't verify the game version, do not launch a potentially outdated build.
            StateMachine.SetState(new CheckingDoneWithErrorState(Context, StateMachine));
            CustomMessageBox.Show(
                UiText.GetText("TEXT_GAME_VERSION_CHECK_FAILED"),
                UiText.GetText("TEXT_CHECK_FAILED"),
                MessageBoxButton.OK,
                Context);
        }

        private void LaunchAndTransition()
        {
            // On success the new state records this launch as attempt 1. On null the state stays
            // as it is and only the UI refreshes, so the button can be pressed again.
            var process = MainWindow.LaunchGame();
            if (process != null)
            {
                StateMachine.SetState(new GameRunningState(Context, StateMachine, process, launchAttempt: 1));
            }
            else
            {
                StateMachine.UpdateUi();
            }
        }
    }
}
