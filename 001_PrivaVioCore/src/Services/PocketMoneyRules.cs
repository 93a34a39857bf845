using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

/// <summary>Pocket money rules, pure functions.
/// The payout and the deduction are one entry in the settlement ledger with a kind;
/// the signed effect on the child's balance follows from the kind.
/// Splits like expense shares.</summary>
public static class PocketMoneyRules
{
    /// <summary>Shares of the givers in integer cents; remainders by index.
    /// No givers, no shares.</summary>
    public static IReadOnlyList<decimal> Split(decimal amount, int givers)
    {
        // Zero or negative givers gives an empty list, so callers must not index into it.
        if (givers <= 0) return [];

        // The amount is rounded to whole cents first, so sub-cent input does not leak into the
        // shares.
        var cents = (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
        var each = cents / givers;
        // Leftover cents go one each to the first givers: 10.00 over 3 gives 3.34, 3.33, 3.33.
        var extra = (int)(cents % givers);

        return Enumerable.Range(0, givers)
            .Select(i => (each + (i < extra ? 1 : 0)) / 100m)
            .ToList();
    }

    /// <summary>From one entry of the pocket money to the settlement rows: the payout
    /// gives the givers a ledger debt to the child, the deduction the child to the givers.
    /// Row 'confirmed' from the outset (an exception). The kind is saved
    /// on the row, so the balance needs no joins.</summary>
    public static List<Settlement> Booking(Allowance allowance, IReadOnlyList<Guid> givers,
        string kind, decimal amount, DateTime date, string currency, string? note,
        Guid? createdBy, DateTime now)
    {
        // One booking id ties together all rows of this entry, so they can be found or removed as
        // one.
        var bookingId = Guid.NewGuid();
        var shares = Split(amount, givers.Count);
        var rows = new List<Settlement>();

        for (var i = 0; i < givers.Count; i++)
        {
            // With 0.02 over 3 givers the third share is 0 and gets no row.
            if (shares[i] <= 0m) continue;   // fewer cents than givers

            var isDeduction = kind == "deduction";
            rows.Add(new Settlement
            {
                Id = Guid.NewGuid(),
                GroupId = allowance.GroupId,
                FromUserId = isDeduction ? givers[i] : allowance.ChildUserId,
                ToUserId = isDeduction ? allowance.ChildUserId : givers[i],
                Amount = shares[i],
                Currency = currency,
                SettlementDate = date,
                CreatedAt = now,
                Notes = note,
                CreatedByUserId = createdBy ?? allowance.CreatedByUserId,
                Status = "confirmed",
                StatusChangedAt = now,
                AllowanceId = allowance.Id,
                AllowanceKind = kind,
                AllowanceBookingId = bookingId,
            });
        }

        return rows;
    }

    /// <summary>The signed effect of a row on the child's balance: the deduction
    /// enters with minus, the rest as before.</summary>
    public static decimal CreditOf(string kind, decimal amount)
        => kind == "deduction" ? -amount : amount;

    /// <summary>Who has an entry and who take over the backlog. The participant is the
    /// non-child side: recipient of a payout, payer of a deduction.</summary>
    public static IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> SettleWith(IEnumerable<SettlementDto> settlements)
        => Map(settlements
            .Where(s => s.AllowanceKind is not null)
            .Select(s => (s.AllowanceKind!, s.FromUserId, s.ToUserId, s.SettlementDate)));

    /// <summary>The same over the model rows (the API reads Settlement, not the DTO).</summary>
    public static IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> SettleWith(IEnumerable<Settlement> settlements)
        => Map(settlements
            .Where(s => s.AllowanceKind is not null)
            .Select(s => (s.AllowanceKind!, s.FromUserId, s.ToUserId, s.SettlementDate)));

    private static IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> Map(
        IEnumerable<(string Kind, Guid From, Guid To, DateTime Date)> rows)
    {
        var map = new Dictionary<Guid, List<Guid>>();

        // Oldest first fixes the order of children in each list, and duplicates keep their first
        // position.
        foreach (var row in rows.OrderBy(r => r.Date))   // oldest first
        {
            var isDeduction = row.Kind == "deduction";
            var giver = isDeduction ? row.To : row.From;
            var child = isDeduction ? row.From : row.To;

            // The collection expression creates a new list and stores it under the giver in one
            // step.
            if (!map.TryGetValue(giver, out var children)) map[giver] = children = [];
            if (!children.Contains(child)) children.Add(child);
        }

        // Someone who has an entry of their own is not listed under another one:
        // roles do not chain.
        foreach (var giver in map.Keys.ToList())
            map[giver].RemoveAll(child => map.ContainsKey(child));

        // Givers left without anyone are dropped, so an empty list never appears in the result.
        return map.Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => (IReadOnlyList<Guid>)kv.Value);
    }
}
