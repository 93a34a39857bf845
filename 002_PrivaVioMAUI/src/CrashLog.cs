namespace PrivaVio.MAUI;

/// <summary>Appends failures to crash.log in app data; a log that cannot be written is skipped.</summary>
public static class CrashLog
{
    public static void Write(Exception ex) => Append(ex.ToString());

    public static void WriteApiFailure(string method, Exception ex, bool isNetwork) =>
        Append($"API {method} failed{(isNetwork ? " (network)" : "")}: {ex}");

    private static void Append(string text)
    {
        try { File.AppendAllText(Path.Combine(FileSystem.AppDataDirectory, "crash.log"), $"[{DateTime.UtcNow:O}] {text}{Environment.NewLine}"); }
        catch { }
    }
}
