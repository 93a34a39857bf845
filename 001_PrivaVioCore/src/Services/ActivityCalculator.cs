/*
 * Adds up, for each user, what they paid and their share across a set of expenses, and returns one
 * row per user with net as paid minus share, highest net first and ties ordered by name.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;

namespace PrivaVio.Core.Services;

/// Balance ≠ activity: paid+shares is what people actually did, the balance just says what's left to settle.
public static class ActivityCalculator
{
    public static List<ActivityPersonDto> People(IEnumerable<Expense> expenses, IReadOnlyDictionary<Guid, string> names)
    {
        var paid = new Dictionary<Guid, decimal>();
        var share = new Dictionary<Guid, decimal>();
        foreach (var e in expenses)
        {
            paid[e.PaidByUserId] = paid.GetValueOrDefault(e.PaidByUserId) + e.Amount;
            foreach (var p in e.Participants) share[p.UserId] = share.GetValueOrDefault(p.UserId) + p.Share;
        }

        // The union keeps users who only paid or only took part, with the missing side counted as
        // 0: paying 30 against a share of 10 gives net 20.
        return paid.Keys.Union(share.Keys)
            .Select(id =>
            {
                var p = Math.Round(paid.GetValueOrDefault(id), 2);
                var s = Math.Round(share.GetValueOrDefault(id), 2);
                // Net is computed after rounding, so it matches the shown paid minus the shown
                // share; ids without a name show as "?".
                return new ActivityPersonDto(id, names.GetValueOrDefault(id, "?"), p, s, p - s);
            })
            .OrderByDescending(x => x.Net).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
