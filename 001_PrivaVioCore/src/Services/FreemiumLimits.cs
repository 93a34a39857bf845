namespace PrivaVio.Core.Services;

/// <summary>
/// Freemium guardrails - kept in one place so the frontend and backend can't drift apart.
/// </summary>
public class FreemiumLimits
{
    /// <summary>Max people a user may track in the app.</summary>
    public const int MaxFreeUsers = 10;

    /// <summary>Max transactions a user may store in the app.</summary>
    public const int MaxFreeTransactions = 50;
}
