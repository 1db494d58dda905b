/*
 * Numbered feedback categories that FeedbackService sends to the server as integers; numbering
 * starts at 1 and there is no zero member.
 */
namespace SolreLia.Scripts.Feedback;

/// <summary>
/// 反馈大类。数值必须与 FeedbackServer 后端的 FeedbackCategory 保持一致。
/// </summary>
public enum FeedbackCategory
{
    ResetIssue = 1,
    MapIssue = 2,
    SquadCommanderIssue = 3,
    AppearanceIssue = 4,
    AudioIssue = 5,
    Crash = 6,
    Performance = 7,
    UIIssue = 8,
    NetworkIssue = 9,
    ControlIssue = 10,
    FeatureSuggestion = 11,
    BalanceSuggestion = 12,
    PlayerReport = 13,
    OtherIssue = 14,
    OtherSuggestion = 15,
}
