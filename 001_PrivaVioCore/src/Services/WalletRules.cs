using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivaVio.Core.Services;

/// <summary>
/// One line of the movements list.
/// </summary>
public sealed record WalletMovement(
    string Kind,
    DateTime Date,
    decimal Amount,
    string Description,
    Guid? ReferenceId = null);

/// <summary>
/// The wallet's state from its own lines, computed from pure data.
/// </summary>
public sealed record WalletSummary(
    decimal Received,
    decimal Spent,
    decimal Balance,
    IReadOnlyList<WalletMovement> Movements);

/// <summary>
/// Pocket-money arithmetic, as pure functions over movement lists so a child's running balance comes out the
/// same wherever it is computed.
/// </summary>
public static class WalletRules
{
    public const string Allowance = "allowance";
    public const string Extra = "extra";
    public const string Deduction = "deduction";

    public const string ExpensePaid = "expense";
    public const string PaymentIn = "payment_in";
    public const string PaymentOut = "payment_out";
    public const string SpentFor = "spent_for";
    public const string PaidForOthers = "paid_for_others";
    public const string Payout = "payout";
    public const string PaidBack = "paid_back";

    /// <summary>
    /// Income and outgoings are summed separately rather than netted and handed over as one.
    /// </summary>
    public static WalletSummary Summarise(IEnumerable<WalletMovement> movements, bool newestFirst = true)
    {
        var all = movements.ToList();
        // Positive lines count as received and negative ones as spent. Zero lines count in neither
        // total but still appear in the list.
        var received = all.Where(m => m.Amount > 0).Sum(m => m.Amount);
        // Negated, so Spent is positive. For lines +10, +5 and -3, Received is 15, Spent is 3 and
        // Balance is 12.
        var spent = -all.Where(m => m.Amount < 0).Sum(m => m.Amount);

        // Kind breaks ties between lines of the same date, so the order is the same on every call.
        var ordered = newestFirst
            ? all.OrderByDescending(m => m.Date).ThenBy(m => m.Kind).ToList()
            : all.OrderBy(m => m.Date).ThenBy(m => m.Kind).ToList();

        return new WalletSummary(received, spent, received - spent, ordered);
    }
}
