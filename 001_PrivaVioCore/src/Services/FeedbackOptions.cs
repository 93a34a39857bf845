namespace PrivaVio.Core.Services;

/// <summary>
/// The feedback prompts' thresholds — what "an active user" is, and how often anyone is asked — as
/// configuration, so they move without a code change.
/// </summary>
public class FeedbackOptions
{
    /// <summary>
    /// This is the configuration section these properties are bound from.
    /// </summary>
    public const string SectionName = "Feedback";

    /// <summary>Days since the first active day before an account may be asked.</summary>
    public int MinDaysSinceFirstUse { get; set; } = 21;

    /// <summary>Active days before the product is judged: real use, not a day of curiosity.</summary>
    public int MinActiveDays { get; set; } = 6;

    /// <summary>The window the "still using it" count is taken over.</summary>
    public int RecentWindowDays { get; set; } = 14;

    /// <summary>Active days inside the recent window — habit at the time of asking, not just a history.</summary>
    public int MinRecentActiveDays { get; set; } = 2;

    /// <summary>Expenses recorded before an account may be asked.</summary>
    public int MinExpensesRecorded { get; set; } = 15;

    /// <summary>A group with at least this many members the user belongs to must exist (the sharing bar).</summary>
    public int MinActiveGroupMembers { get; set; } = 2;

    /// <summary>Days between two sightings of the question, for the same account.</summary>
    public int SatisfactionIntervalDays { get; set; } = 90;

    /// <summary>After this many "not really" answers the app stops asking — until a new major version.</summary>
    public int MaxSatisfactionDismissals { get; set; } = 3;

    /// <summary>Days between two requests to rate the app.</summary>
    public int ReviewIntervalDays { get; set; } = 120;

    /// <summary>Where confidential feedback is mailed.</summary>
    public string NotifyEmail { get; set; } = "support@feedback-inbox.example";

    /// <summary>Longest feedback message accepted.</summary>
    public int MaxMessageLength { get; set; } = 2000;

    /// <summary>Messages a user may send per day — stops the contact route flooding the inbox.</summary>
    public int MaxMessagesPerDay { get; set; } = 5;
}
