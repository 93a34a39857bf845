/*
 * Builds a rendering model of a group report from preloaded data and a request. Build chooses the
 * report kind, builds a user-name lookup, filters expenses, and sets pending-amount expenses
 * apart. It then derives per-person rows, category, activity and month breakdowns, expense lines
 * and payment lines, and places them in one ReportModel. Transfer is public and also runs inside
 * Build for each suggested settlement, adding the recipient's bank details. The private helpers
 * resolve names, group amounts into percentage lines and describe the active filters.
 */
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Entities;
using PrivaVio.Core.Services;
using PrivaVio.Core.Utilities;

namespace PrivaVio.Core.Reports;

/// <summary>
/// Denormalizes a group into a <see cref="ReportModel"/>, the input contract for rendering.
/// Balances and suggested transfers are computed outside the builder and arrive in
/// <see cref="ReportSource"/>.
/// </summary>
public static class ReportBuilder
{
    /// <summary>Maximum number of rows in a report's expense list.</summary>
    public const int MaxExpenseLines = 2000;

    /// <summary>
    /// Builds the report model of the requested kind; an unknown kind is treated as a summary.
    /// </summary>
    public static ReportModel Build(ReportSource src, ReportRequest request, ReportTexts t)
    {
        Group group = src.Group;
        string kind = ReportKinds.IsValid(request.Kind) ? request.Kind : "summary";
        Dictionary<Guid, string> names = Names(src);

        (DateTime? from, DateTime? to) = ExpenseFilter.NormalizePeriod(request.From, request.To);
        Guid? activityId = request.ActivityId;
        // Only personal reports have a subject: the requested person, or the requester if none is
        // given; every other kind leaves it null.
        Guid? subjectId = kind == "personal" ? request.PersonId ?? src.RequesterId : null;

        // Selection: ExpenseFilter's deterministic order, expense date descending, then entry date.
        // "My expenses" are the expenses where the subject is a participant or the payer.
        List<Expense> selection = ExpenseFilter.Apply(src.Expenses, from, to, request.CategoryId,
                request.PayerId, kind == "personal" ? subjectId : request.ParticipantId, activityId).ToList();
        // The first pass treats the subject as a participant and still applies any requested
        // payer. This pass treats the subject as the payer with no participant filter. Union
        // appends the second result after the first, so the merged list is sorted again into the
        // same date-then-entry order.
        if (kind == "personal" && subjectId is Guid id)
            selection = selection.Union(ExpenseFilter.Apply(src.Expenses, from, to, request.CategoryId, id, null, activityId))
                .OrderByDescending(e => e.ExpenseDate).ThenByDescending(e => e.CreatedAt).ToList();
        // Pending expenses are captured before they leave the selection, oldest first. The payer
        // name falls back to the navigation user, then "?".
        List<ReportPending> pending = selection.Where(e => e.IsAmountPending).OrderBy(e => e.ExpenseDate).Select(e => new ReportPending(
            e.ExpenseDate, e.Description,
            names.GetValueOrDefault(e.PaidByUserId, e.PaidByUser?.DisplayName ?? "?"), e.EstimatedAmount)).ToList();
        // From here on, pending expenses count toward no totals, people, categories, months or
        // expense lines.
        selection = selection.Where(e => !e.IsAmountPending).ToList();

        Activity? activity = activityId is Guid aid ? src.Activities.FirstOrDefault(a => a.Id == aid) : null;
        // Counted settlements feed each person's sent and received totals and ignore the report
        // period. The payment list is filtered by date only, comparing the date part against the
        // normalized bounds, and keeps every status.
        List<Settlement> counted = src.Settlements.Where(s => SettlementStatus.Counts(s.Status)).ToList();
        List<Settlement> payments = src.Settlements
            .Where(s => from is null || s.SettlementDate.Date >= from)
            .Where(s => to is null || s.SettlementDate.Date <= to)
            .ToList();

        // Roster: all active group members plus everyone who appears in the selection, including
        // those who have left.
        List<GroupMember> active = group.Members.Where(m => m.IsActive).ToList();
        // Members who left appear only if they paid for or took part in a selected expense.
        List<Guid> ids = active.Select(m => m.UserId)
            .Union(selection.Select(e => e.PaidByUserId))
            .Union(selection.SelectMany(e => e.Participants.Select(p => p.UserId))).Distinct().ToList();
        List<ReportPerson> people = ids.Select(id =>
        {
            GroupMember? member = group.Members.FirstOrDefault(m => m.UserId == id);
            // Share is rounded to two decimals and balance comes precomputed from the source. A
            // person without an active membership record shows the status "left".
            return new ReportPerson(id, names.GetValueOrDefault(id, "?"),
                selection.Where(e => e.PaidByUserId == id).Sum(e => e.Amount),
                Math.Round(selection.SelectMany(e => e.Participants).Where(p => p.UserId == id).Sum(p => p.Share), 2),
                counted.Where(s => s.FromUserId == id).Sum(s => s.Amount),
                counted.Where(s => s.ToUserId == id).Sum(s => s.Amount),
                Math.Round(src.Balances.GetValueOrDefault(id), 2),
                member?.User?.IsManaged == true,
                member?.IsActive == true ? member.Status : "left");
        }).Where(p => kind != "activity" || p.Paid != 0 || p.Share != 0)
            .OrderBy(p => p.Name, StringComparer.Create(t.Culture, true)).ToList();

        // Personal reports keep only suggestions in which the subject pays or receives.
        List<ReportTransfer> transfers = src.Suggestions
            .Where(x => kind != "personal" || x.FromUserId == subjectId || x.ToUserId == subjectId)
            .Select(x => Transfer(src, x)).ToList();

        decimal total = selection.Sum(e => e.Amount);
        // Blank category names are grouped under the "category_none" text.
        IReadOnlyList<ReportLine> categories = Lines(selection, e => e.ExpenseCategory?.Name ?? e.Category,
            t["category_none"], total);
        // Activity lines pass no empty label, so expenses without a resolvable activity name are
        // dropped. Percentages are still taken against the whole selection total, so they can add
        // up to less than 100.
        IReadOnlyList<ReportLine> activities = kind == "activity" ? [] : Lines(
            selection.Where(e => e.Activity != null || e.ActivityId is not null), e => e.Activity?.Name
            ?? src.Activities.FirstOrDefault(a => a.Id == e.ActivityId)?.Name, null, total);

        // Months are keyed to their first day and sorted ascending. Each month's category
        // percentages are relative to that month's own total.
        List<ReportMonth> months = selection.GroupBy(e => new DateTime(e.ExpenseDate.Year, e.ExpenseDate.Month, 1))
            .OrderBy(g => g.Key).Select(g => new ReportMonth(g.Key, g.Count(), g.Sum(e => e.Amount),
                Lines(g, e => e.ExpenseCategory?.Name ?? e.Category, t["category_none"], g.Sum(e => e.Amount)))).ToList();
        // Only the first MaxExpenseLines rows of the newest-first selection are listed, while
        // ExpenseCount reports the full count. The subject's share is null when there is no
        // subject or the subject did not take part.
        List<ReportExpense> expenses = selection.Take(MaxExpenseLines).Select(e => new ReportExpense(e.ExpenseDate,
            e.Description, e.ExpenseCategory?.Name ?? e.Category,
            e.Activity?.Name ?? src.Activities.FirstOrDefault(a => a.Id == e.ActivityId)?.Name,
            names.GetValueOrDefault(e.PaidByUserId, e.PaidByUser?.DisplayName ?? "?"), e.Amount,
            e.Participants.Select(p => names.GetValueOrDefault(p.UserId, p.User?.DisplayName ?? "?"))
                .OrderBy(n => n, StringComparer.Create(t.Culture, true)).ToList(),
            e.Participants.All(p => p.IsEqual),
            subjectId is Guid pid ? e.Participants.FirstOrDefault(p => p.UserId == pid)?.Share : null,
            src.ExpensesInReview.Contains(e.Id), e.Notes, e.OriginalAmount, e.OriginalCurrency)).ToList();
        List<ReportPayment> paymentLines = payments
            .Where(s => kind != "personal" || s.FromUserId == subjectId || s.ToUserId == subjectId)
            .OrderByDescending(s => s.SettlementDate)
            .Select(s =>
            {
                string? allowanceKind = s.AllowanceKind;
                // For a "deduction" allowance the two parties swap places in the payment line. The
                // note is the "pocket_" text for that kind, followed by any user note.
                return allowanceKind is null
                    ? new ReportPayment(s.SettlementDate,
                        names.GetValueOrDefault(s.FromUserId, s.FromUser?.DisplayName ?? "?"),
                        names.GetValueOrDefault(s.ToUserId, s.ToUser?.DisplayName ?? "?"), s.Amount, s.Status, s.Notes)
                    : new ReportPayment(s.SettlementDate,
                        names.GetValueOrDefault(allowanceKind == "deduction" ? s.ToUserId : s.FromUserId, "?"),
                        names.GetValueOrDefault(allowanceKind == "deduction" ? s.FromUserId : s.ToUserId, "?"),
                        s.Amount, s.Status, string.IsNullOrWhiteSpace(s.Notes)
                            ? t["pocket_" + allowanceKind] : t["pocket_" + allowanceKind] + " · " + s.Notes);
            }).ToList();

        // GroupTotalSpent sums every expense in the source, ignoring filters and pending status.
        // The expense list is always included for the expenses, personal and activity kinds.
        return new ReportModel
        {
            Kind = kind, Language = t.Language, Currency = group.Currency,
            GroupName = group.Name, GroupKind = group.Kind, GroupStart = group.StartDate, GroupEnd = group.EndDate,
            Budget = group.Budget, GroupArchived = group.IsArchived,
            GeneratedBy = src.RequesterName, GeneratedAt = DateTime.UtcNow,
            From = from, To = to,
            Filters = DescribeFilters(src, request, names, t, kind),
            SubjectId = subjectId ?? activity?.Id,
            SubjectName = subjectId is Guid sid ? names.GetValueOrDefault(sid, "?") : activity?.Name,
            TotalSpent = total,
            GroupTotalSpent = src.Expenses.Sum(e => e.Amount), ExpenseCount = selection.Count,
            People = people, Transfers = transfers, Categories = categories,
            Activities = activities, Months = months, Expenses = expenses,
            IncludeExpenses = request.IncludeExpenses || kind is "expenses" or "personal" or "activity",
            Payments = paymentLines, Notes = activity?.Notes, Pending = pending,
        };
    }

    /// <summary>
    /// One transfer with the recipient's payment details: IBAN, account holder, payment reference,
    /// EPC QR code (euro only) and payment link.
    /// </summary>
    public static ReportTransfer Transfer(ReportSource src, SettlementSuggestionDto suggestion)
    {
        Group group = src.Group;
        // Only an active membership of the recipient is used; otherwise no bank details are
        // available.
        GroupMember? toMember = group.Members.FirstOrDefault(m => m.UserId == suggestion.ToUserId && m.IsActive);
        User? toUser = toMember?.User;
        // A managed participant paid through their manager: the bank details and payment link
        // come from the manager, and the payment reference names the managed participant.
        if (toMember is not null && toUser?.IsManaged == true && toMember.PayViaManager)
            toUser = ParticipantRules.EffectiveManager(group, toMember)?.User;
        // The reference names the original recipient only when the payment goes to someone else,
        // such as a manager. For a group named "Trip" it reads "PrivaVio - Trip - " plus the
        // recipient's name, otherwise just "PrivaVio - Trip".
        string memo = toUser is not null && toUser.Id != suggestion.ToUserId
            ? "PrivaVio - " + group.Name + " - " + suggestion.ToUserName
            : "PrivaVio - " + group.Name;
        // The transfer's payment link: the service fills in the amount and the payment reference.
        string? transferLink = string.IsNullOrWhiteSpace(toUser?.PaymentLink) ? null
            : PaymentLinks.WithAmount(toUser.PaymentLink!, suggestion.Amount, group.Currency, memo);
        // Without an IBAN, the formatted IBAN, holder, reference and QR code stay null, but the
        // payment link is still returned.
        if (toUser is null || string.IsNullOrWhiteSpace(toUser.Iban))
            return new ReportTransfer(suggestion.FromUserId, suggestion.FromUserName, suggestion.ToUserId, suggestion.ToUserName, suggestion.Amount,
                null, null, null, null, transferLink);
        // The account holder falls back to the display name when no holder name is set.
        string holder = string.IsNullOrWhiteSpace(toUser.IbanHolderName) ? toUser.DisplayName : toUser.IbanHolderName;
        // EPC QR code only in euros.
        string? qr = string.Equals(group.Currency, "EUR", StringComparison.OrdinalIgnoreCase)
            ? EpcQrPayload.Build(holder, toUser.Iban, suggestion.Amount, memo) : null;
        return new ReportTransfer(suggestion.FromUserId, suggestion.FromUserName, suggestion.ToUserId, suggestion.ToUserName, suggestion.Amount,
            IbanValidator.Format(toUser.Iban), holder, memo, qr, transferLink);
    }

    /// <summary>
    /// Member names are added first and win. TryAdd keeps the first name seen, so expenses and
    /// settlements only add users missing from the member list. Grouping by user keeps the first
    /// record when one user has several memberships.
    /// </summary>
    private static Dictionary<Guid, string> Names(ReportSource src)
    {
        Dictionary<Guid, string> names = src.Group.Members.Where(m => m.User != null)
            .GroupBy(m => m.UserId).ToDictionary(g => g.Key, g => g.First().User!.DisplayName);
        foreach (Expense e in src.Expenses)
        {
            if (e.PaidByUser != null) names.TryAdd(e.PaidByUserId, e.PaidByUser.DisplayName);
            foreach (ExpenseParticipant p in e.Participants)
                if (p.User != null) names.TryAdd(p.UserId, p.User.DisplayName);
        }
        foreach (Settlement s in src.Settlements)
        {
            if (s.FromUser != null) names.TryAdd(s.FromUserId, s.FromUser.DisplayName);
            if (s.ToUser != null) names.TryAdd(s.ToUserId, s.ToUser.DisplayName);
        }
        return names;
    }

    /// <summary>
    /// Keys are trimmed and grouped case-insensitively in the current culture, so "Food" and "food
    /// " merge under the first spelling seen. With a null empty label, blank keys are dropped.
    /// Percent is rounded to one decimal: 30 of 120 gives 25.0, and a zero total gives 0. Lines are
    /// sorted by amount, largest first.
    /// </summary>
    private static List<ReportLine> Lines(IEnumerable<Expense> expenses, Func<Expense, string?> key,
        string? emptyLabel, decimal total) =>
        expenses.ToList()
            .Select(e => (key: key(e)?.Trim(), e.Amount))
            .Where(x => !string.IsNullOrWhiteSpace(x.key) || emptyLabel is not null)
            .GroupBy(x => string.IsNullOrWhiteSpace(x.key) ? emptyLabel! : x.key!, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new ReportLine(g.Key, g.Count(), g.Sum(x => x.Amount),
                total == 0 ? 0 : Math.Round(g.Sum(x => x.Amount) / total * 100, 1)))
            .OrderByDescending(l => l.Amount).ToList();

    /// <summary>
    /// Returns one localized text per active filter, in a fixed order: category, payer,
    /// participant, activity.
    /// </summary>
    private static List<string> DescribeFilters(ReportSource src, ReportRequest request,
        IReadOnlyDictionary<Guid, string> names, ReportTexts t, string kind)
    {
        var result = new List<string>();
        // "uncategorized" maps to the no-category text. A GUID is looked up among the categories,
        // then among the expenses. Anything unresolved or unparseable shows "?".
        if (!string.IsNullOrWhiteSpace(request.CategoryId))
            result.Add(t.Format("filter_category",
                string.Equals(request.CategoryId, "uncategorized", StringComparison.OrdinalIgnoreCase)
                    ? t["category_none"]
                    : Guid.TryParse(request.CategoryId, out Guid cid)
                        ? src.Categories.FirstOrDefault(c => c.Id == cid)?.Name
                          ?? src.Expenses.FirstOrDefault(e => e.CategoryId == cid)?.ExpenseCategory?.Name ?? "?"
                        : "?"));
        if (request.PayerId is Guid payer) result.Add(t.Format("filter_payer", names.GetValueOrDefault(payer, "?")));
        // Personal reports skip the participant filter, because the subject replaces it in the
        // selection.
        if (request.ParticipantId is Guid part && kind != "personal") result.Add(t.Format("filter_participant", names.GetValueOrDefault(part, "?")));
        // Activity reports skip it, because the activity is already the report's subject.
        if (request.ActivityId is Guid act && kind != "activity")
            result.Add(t.Format("filter_activity", src.Activities.FirstOrDefault(a => a.Id == act)?.Name ?? "?"));
        return result;
    }
}
