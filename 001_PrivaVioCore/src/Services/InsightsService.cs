/*
 * Declares immutable records that carry report data: weekly values, labelled counts, currency
 * amounts, feedback entries, per-channel sales and per-bucket storage usage.
 */
namespace PrivaVio.Core.Services;

public sealed record ReportWeek(DateOnly WeekStart, int Value);
public sealed record ReportCount(string Label, int Count);
public sealed record ReportAmount(string Currency, decimal Amount);
public sealed record ReportFeedback(DateTime CreatedAtUtc, int? Score, string Topic, string Message, string Platform);
public sealed record ReportSales(string Channel, int CountDay, decimal GrossDay, int CountWeek, decimal GrossWeek, int CountTotal, decimal GrossTotal);
/// <summary>
/// StorageUsage sums BytesAddedWeek over all buckets to estimate how many weeks remain until the
/// quota fills.
/// </summary>
public sealed record StorageBucketUsage(string Name, long Files, long Bytes, long BytesAddedWeek);
