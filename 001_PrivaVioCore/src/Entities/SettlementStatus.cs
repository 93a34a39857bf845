namespace PrivaVio.Core.Entities;

public static class SettlementStatus
{
    /// <summary>Whether a payment counts in balances: every status but "rejected" (never received).</summary>
    public static bool Counts(string status) => status != "rejected";
}
