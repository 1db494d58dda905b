namespace SolreLia.Scripts.StateMachine;

/// <summary>
/// This is one state of the patch flow. It supplies the status text, the action button's label and
/// enabled flag, and the click handling.
/// </summary>
public interface IPatchState
{
    /// <summary>
    /// 获取状态文字显示
    /// </summary>
    string GetStateText();

    /// <summary>
    /// 获取操作按钮文字
    /// </summary>
    string GetOperateText();

    /// <summary>
    /// 是否允许操作按钮可点击
    /// </summary>
    bool IsButtonEnabled();

    /// <summary>
    /// 进入状态时调用
    /// </summary>
    void OnEnter();

    /// <summary>
    /// 退出状态时调用
    /// </summary>
    void OnExit();

    /// <summary>
    /// 操作按钮点击回调
    /// </summary>
    void HandleButtonClick();
}
