/*
 * Immutable positional records carrying report data: category lines, monthly totals that nest
 * their category lines, expenses, payments and pending items.
 */
using System;
using System.Collections.Generic;
namespace PrivaVio.Core.Reports;
public sealed record ReportLine(string Name, int Count, decimal Amount, decimal Percent);
public sealed record ReportMonth(DateTime Month, int Count, decimal Amount, IReadOnlyList<ReportLine> Categories);
/// <summary>
/// OriginalAmount and OriginalCurrency default to null so callers can omit them; optional
/// parameters must stay after the required ones.
/// </summary>
public sealed record ReportExpense(DateTime Date, string Description, string Category, string Activity, string PaidBy, decimal Amount, IReadOnlyList<string> Participants, bool EqualSplit, decimal? SubjectShare, bool InReview, string Notes, decimal? OriginalAmount = null, string? OriginalCurrency = null);
public sealed record ReportPayment(DateTime Date, string FromName, string ToName, decimal Amount, string Status, string Note);
public sealed record ReportPending(DateTime Date, string? Description, string PaidBy, decimal? Estimate);
