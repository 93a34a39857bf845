namespace PrivaVio.MAUI.Services;

/// <summary>
/// Process-wide counter of mutating actions. Any command bumps it after changes.
/// Long-lived screens (e.g. Home) compare it in OnAppearing to know when to refresh
/// data that belongs to other screens (e.g. groups created via the FAB).
/// </summary>
public static class DataChangeTracker
{
    /// <summary>
    /// Only increased, atomically through Interlocked; readers only compare it against a value they
    /// saved earlier.
    /// </summary>
    private static int _version;

    public static int Version => _version;

    public static void MarkChanged() => Interlocked.Increment(ref _version);
}
