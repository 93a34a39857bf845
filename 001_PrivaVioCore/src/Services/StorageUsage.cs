namespace PrivaVio.Core.Services;

/// <summary>
/// Statistical overview of storage: usage per bucket, database size and the server's disk.
/// Percentages are computed against the configured quotas, when quotas are set.
/// </summary>
public sealed class StorageUsage
{
    /// <summary>
    /// Recomputed from Buckets on every read.
    /// </summary>
    public long UsedBytes => Buckets.Sum(b => b.Bytes);
    public long BytesAddedWeek => Buckets.Sum(b => b.BytesAddedWeek);

    public long? QuotaBytes { get; init; }
    public long? DatabaseBytes { get; init; }
    public long? DatabaseQuotaBytes { get; init; }

    public long? ServerDiskFreeBytes { get; init; }
    public long? ServerDiskTotalBytes { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// Null when the quota is missing or zero, so there is never a division by zero; the value can
    /// exceed 100.
    /// </summary>
    public int? UsedPercent => QuotaBytes is > 0 ? (int)Math.Round(UsedBytes * 100d / QuotaBytes.Value) : null;
    public int? DatabasePercent => DatabaseBytes is { } db && DatabaseQuotaBytes is > 0
        ? (int)Math.Round(db * 100d / DatabaseQuotaBytes.Value) : null;
    /// <summary>
    /// Floored whole weeks: quota 100 GB, used 70 GB, growth 10 GB a week gives 3. Max keeps it at
    /// 0 once usage is over quota; null without a quota or growth.
    /// </summary>
    public int? WeeksUntilFull => QuotaBytes is > 0 && BytesAddedWeek > 0
        ? (int)Math.Max(0, Math.Floor((QuotaBytes.Value - UsedBytes) / (double)BytesAddedWeek)) : null;

    public string Location { get; init; } = "";
    public IReadOnlyList<StorageBucketUsage> Buckets { get; init; } = Array.Empty<StorageBucketUsage>();
}
