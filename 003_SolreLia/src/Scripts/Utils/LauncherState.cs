namespace SolreLia.Scripts.Utils;

/// <summary>
/// 启动器运行状态，用于统一管理 UI 显隐逻辑。
/// </summary>
public enum LauncherState
{
    /// <summary>空状态，未初始化。</summary>
    None,
    /// <summary>游戏运行中。</summary>
    GameRunning,
    /// <summary>游戏更新中，显示进度框。</summary>
    GameUpdating,
    /// <summary>游戏修复中，显示进度框。</summary>
    GameRepairing,
    /// <summary>游戏迁移中，显示进度框。</summary>
    GameMigrating,
}
