/*
 * String constants naming the events of the satisfaction and review prompts; two further names
 * stand for turning the satisfaction prompt off and on.
 */
using System.ComponentModel.DataAnnotations;

namespace PrivaVio.Core.DTOs;

// Event names for the satisfaction/review funnel.
public static class FeedbackPromptEvents
{
    public const string SatisfactionShown = "satisfaction_shown";
    public const string SatisfactionDismissed = "satisfaction_dismissed";
    public const string ReviewRequested = "review_requested";

    public const string DisableSatisfaction = "disable_satisfaction";
    public const string EnableSatisfaction = "enable_satisfaction";
}
