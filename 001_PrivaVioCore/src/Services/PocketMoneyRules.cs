using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

/// <summary>Pocket money rules (specification: SPECIFIKACE-CB-2), pure functions.
/// The payout and the deduction are one entry in the settlement ledger with a kind
/// (§3, §4); the signed effect on the child's balance follows from the kind (§5).
/// Splits like expense shares (§13).</summary>
public static class PocketMoneyRules
{
    /// <summary>Shares of the givers in integer cents; remainders by index (§13).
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
            .Select(i => (decimal)(each + (i < extra ? 1 : 0)) / 100m)
            .ToList();
    }

    /// <summary>From one entry of the pocket money to the settlement rows (§4): the payout
    /// gives the givers a ledger debt to the child, the deduction the child to the givers.
    /// Row 'confirmed' from the outset (exception: specification §4). The kind is saved
    /// on the row, so the balance needs no joins (§5).</summary>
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
            if (shares[i] <= 0m) continue;   // fewer cents than givers (§10)

            var payout = kind == "deduction";
            rows.Add(new Settlement
            {
                Id = Guid.NewGuid(),
                GroupId = allowance.GroupId,
                FromUserId = payout ? givers[i] : allowance.ChildUserId,
                ToUserId = payout ? allowance.ChildUserId : givers[i],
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

    /// <summary>The signed effect of a row on the child's balance (§5): the deduction
    /// enters with minus, the rest as before.</summary>
    public static decimal CreditOf(string kind, decimal amount)
        => kind == "deduction" ? -amount : amount;

    /// <summary>Who has an entry and who take over the backlog (§12). The participant is the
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
            var payout = row.Kind == "deduction";
            var giver = payout ? row.To : row.From;
            var child = payout ? row.From : row.To;

            // The collection expression creates a new list and stores it under the giver in one
            // step.
            if (!map.TryGetValue(giver, out var participants)) map[giver] = participants = [];
            if (!participants.Contains(child)) participants.Add(child);
        }

        // Someone who has an entry of their own is not listed under another one:
        // roles do not chain (Pravidlo K4).
        foreach (var giver in map.Keys.ToList())
            map[giver].RemoveAll(child => map.ContainsKey(child));

        // Givers left without anyone are dropped, so an empty list never appears in the result.
        return map.Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => (IReadOnlyList<Guid>)kv.Value);
    }
}
