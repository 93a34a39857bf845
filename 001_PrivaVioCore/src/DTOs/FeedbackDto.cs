namespace PrivaVio.Core.DTOs;

// ============================================================
// USER FEEDBACK DTOs
// ============================================================

/// <summary>Feedback submission body.</summary>
public record SubmitFeedbackRequest(
    int? Score,
    string? Topic,
    string? Message,
    bool ContactAllowed,
    string? Platform,
    string? AppVersion,
    string? OsVersion
);

/// <summary>Feedback submission response.</summary>
public record SubmitFeedbackResponse(
    Guid Id
);

/// <summary>Feedback prompt eligibility result.</summary>
public record FeedbackPromptStateDto(
    bool EligibleForSatisfactionPrompt,
    bool EligibleForReviewRequest,
    bool SatisfactionPromptDisabled
);

/// <summary>Feedback prompt event body (analytics only).</summary>
public record FeedbackPromptEventRequest(
    string? Event,
    string? AppVersion
);
