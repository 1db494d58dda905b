using SolreLia.Scripts.Localization;

namespace SolreLia.Scripts.Feedback
{
    /// <summary>
    ///     Provides localized display names for feedback categories.
    /// </summary>
    public static class FeedbackCategoryNames
    {
        /// <summary>
        ///     Gets the localization key for a feedback category.
        /// </summary>
        /// <param name="category">The feedback category.</param>
        /// <returns>Localization key.</returns>
        public static string GetLocalizationKey(this FeedbackCategory category)
        {
            // Each category maps to its own key; any value not listed falls back to its enum name,
            // which is then looked up as a key.
            return category switch
            {
                FeedbackCategory.ResetIssue => "UI_FEEDBACK_CATEGORY_RESET_ISSUE",
                FeedbackCategory.MapIssue => "UI_FEEDBACK_CATEGORY_MAP_ISSUE",
                FeedbackCategory.SquadCommanderIssue => "UI_FEEDBACK_CATEGORY_SQUAD_COMMANDER_ISSUE",
                FeedbackCategory.AppearanceIssue => "UI_FEEDBACK_CATEGORY_APPEARANCE_ISSUE",
                FeedbackCategory.AudioIssue => "UI_FEEDBACK_CATEGORY_AUDIO_ISSUE",
                FeedbackCategory.Crash => "UI_FEEDBACK_CATEGORY_CRASH",
                FeedbackCategory.Performance => "UI_FEEDBACK_CATEGORY_PERFORMANCE",
                FeedbackCategory.UIIssue => "UI_FEEDBACK_CATEGORY_UI_ISSUE",
                FeedbackCategory.NetworkIssue => "UI_FEEDBACK_CATEGORY_NETWORK_ISSUE",
                FeedbackCategory.ControlIssue => "UI_FEEDBACK_CATEGORY_CONTROL_ISSUE",
                FeedbackCategory.FeatureSuggestion => "UI_FEEDBACK_CATEGORY_FEATURE_SUGGESTION",
                FeedbackCategory.BalanceSuggestion => "UI_FEEDBACK_CATEGORY_BALANCE_SUGGESTION",
                FeedbackCategory.PlayerReport => "UI_FEEDBACK_CATEGORY_PLAYER_REPORT",
                FeedbackCategory.OtherIssue => "UI_FEEDBACK_CATEGORY_OTHER_ISSUE",
                FeedbackCategory.OtherSuggestion => "UI_FEEDBACK_CATEGORY_OTHER_SUGGESTION",
                _ => category.ToString()
            };
        }

        /// <summary>
        ///     Gets the current localized display name for a feedback category.
        /// </summary>
        /// <param name="category">The feedback category.</param>
        /// <returns>Localized display name.</returns>
        public static string GetLocalizedName(this FeedbackCategory category)
        {
            // Resolved at call time, so the result follows the current language but does not
            // update on a switch.
            return LocalizationManager.Instance.GetText(category.GetLocalizationKey());
        }
    }
}
