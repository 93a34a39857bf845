namespace PrivaVio.MAUI.Services;

/// <summary>
/// Result of <see cref="IFeedbackPrompts.SendAsync"/>. On a Failed outcome the
/// detailed error is carried along so the caller can offer an explicit mail-app fallback.
/// </summary>
public sealed record FeedbackSendResult(FeedbackSendOutcome Outcome, string? Error = null);

public enum FeedbackSendOutcome { Sent, Queued, TooMany, Failed }
