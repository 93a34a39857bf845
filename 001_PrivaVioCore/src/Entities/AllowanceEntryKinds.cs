namespace PrivaVio.Core.Entities;

// Ledger kinds. Balance is derived: Σ(amount where kind ≠ deduction) − Σ(amount where kind = deduction).
public static class AllowanceEntryKinds
{
    /// <summary>
    /// Example: allowance 20 plus extra 5 minus deduction 8 gives a balance of 17.
    /// </summary>
    public const string Allowance = "allowance"; // recurring income
    public const string Extra = "extra";         // one-off income
    public const string Deduction = "deduction"; // linked expense
}
