using System.Text.Json;
using PrivaVio.Core.DTOs;
using PrivaVio.Core.Services;
using Microsoft.Maui.Networking;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// An expense saved without a connection, sent once the connection returns.
/// </summary>
public sealed record PendingExpense(
    Guid ClientId,
    Guid UserId,
    Guid GroupId,
    string GroupName,
    CreateExpenseRequest Request,
    string Currency,
    string PaidByName,
    DateTime SavedAt,
    string? Error = null,
    string? ReceiptPath = null);

public interface IOfflineExpenseQueue
{
    /// <summary>Raised whenever the queue changes so open lists refresh right away.</summary>
    event EventHandler? Changed;

    IReadOnlyList<PendingExpense> Items { get; }
    IReadOnlyList<PendingExpense> ForGroup(Guid groupId);
    Task AddAsync(PendingExpense item);
    Task<int> FlushAsync();
    Task RetryAsync(Guid clientId);
    Task RemoveAsync(Guid clientId);
}

public sealed class OfflineExpenseQueue : IOfflineExpenseQueue
{
    private readonly IApiService _api;
    private readonly IAuthService _auth;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private List<PendingExpense> _items;

    public event EventHandler? Changed;

    public OfflineExpenseQueue(IApiService api, IAuthService auth)
    {
        _api = api;
        _auth = auth;
        _items = Read();
        Connectivity.Current.ConnectivityChanged += (_, e) =>
        {
            if (e.NetworkAccess == NetworkAccess.Internet) _ = FlushAsync();
        };
    }

    private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "pending-expenses.json");
    private static readonly JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true };

    public IReadOnlyList<PendingExpense> Items => _items;

    /// <summary>
    /// Guid.Empty stands for no signed-in user; ForGroup then matches nothing and FlushAsync sends
    /// nothing.
    /// </summary>
    private Guid CurrentUser => Guid.TryParse(_auth.CurrentUserId, out var id) ? id : Guid.Empty;

    public IReadOnlyList<PendingExpense> ForGroup(Guid groupId) =>
        _items.Where(i => i.GroupId == groupId && i.UserId == CurrentUser).ToList();

    public async Task AddAsync(PendingExpense item)
    {
        await _lock.WaitAsync();
        try
        {
            // Adding an existing client id replaces that entry and moves it to the end rather than
            // duplicating it.
            _items = _items.Where(i => i.ClientId != item.ClientId).Append(item).ToList();
            Write();
        }
        finally { _lock.Release(); }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveAsync(Guid clientId)
    {
        await _lock.WaitAsync();
        try
        {
            // A resolved save's receipt photo is no longer needed either.
            foreach (var item in _items.Where(i => i.ClientId == clientId))
                ReceiptPhotos.Delete(item.ReceiptPath);

            _items = _items.Where(i => i.ClientId != clientId).ToList();
            Write();
        }
        finally { _lock.Release(); }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sends the current user's pending saves to the server. A save only gets an Error when the
    /// server actually refuses it. Returns how many got sent.
    /// </summary>
    public async Task<int> FlushAsync()
    {
        var user = CurrentUser;
        // Logged out, nothing of this user's or offline: keep the drafts but do not try.
        if (user == Guid.Empty || _items.All(i => i.UserId != user)
            || Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            return 0;
        // A zero timeout skips this flush when another is running or an add or remove holds the
        // lock, instead of sending the same drafts twice.
        if (!await _lock.WaitAsync(0)) return 0;

        var sent = 0;
        try
        {
            foreach (var item in _items.Where(i => i.Error is null && i.UserId == user).ToList())
            {
                var result = await _api.PostAsync<CreateExpenseRequest, object?>(
                    "expenses", item.Request with { ClientId = item.ClientId });

                if (result is not null && item.ReceiptPath is not null && File.Exists(item.ReceiptPath))
                {
                    var bytes = await File.ReadAllBytesAsync(item.ReceiptPath);
                    var uploaded = await _api.PutBytesAsync<ExpenseDto>(
                        $"expenses/{item.ClientId}/receipt", bytes, ReceiptPhotos.ContentTypeOf(item.ReceiptPath));

                    // Keep the draft (retry later) unless the photo genuinely could not be attached.
                    if (uploaded is null
                        && (_api.LastFailureWasNetwork || _api.LastStatusCode is null or >= 500 or 401 or 429))
                        break;

                    // A receipt the server refuses outright is logged and dropped, so one bad
                    // photo cannot hold the expense in the queue forever.
                    if (uploaded is null)
                        CrashLog.Write(new InvalidOperationException(
                            $"Receipt photo refused for expense {item.ClientId}: {_api.LastError}"));
                }

                if (result is not null)
                {
                    ReceiptPhotos.Delete(item.ReceiptPath);
                    _items.RemoveAll(i => i.ClientId == item.ClientId);
                    sent++;
                    continue;
                }

                // Transient failures stop the loop so later drafts keep their order and are not
                // marked as refused; the same ranges decide receipt retries above.
                if (_api.LastFailureWasNetwork || _api.LastStatusCode is null or >= 500 or 401 or 429)
                    break; // offline, server error, expired login or rate limit -> retry next time

                // The item is looked up again by client id because RemoveAll above shifts
                // positions inside the list.
                var i = _items.FindIndex(x => x.ClientId == item.ClientId);
                if (i >= 0) _items[i] = item with { Error = _api.LastError ?? "Refused" };
            }
            // Written once after the loop, including on an early break, so sent items never
            // reappear after a restart.
            Write();
        }
        finally { _lock.Release(); }

        if (sent > 0) DataChangeTracker.MarkChanged();
        Changed?.Invoke(this, EventArgs.Empty);
        return sent;
    }

    public async Task RetryAsync(Guid clientId)
    {
        // Read without the lock; AddAsync replaces the entry under the lock, so a concurrent
        // change is simply overwritten.
        var item = _items.FirstOrDefault(i => i.ClientId == clientId);
        if (item is null) return;
        // Clearing the error puts it back in the queue, so the flush sends it again.
        await AddAsync(item with { Error = null });
        await FlushAsync();
    }

    private static List<PendingExpense> Read()
    {
        try
        {
            // An unreadable or corrupt file gives an empty queue rather than failing app start.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<PendingExpense>>(File.ReadAllText(FilePath), Json) ?? []
                : [];
        }
        catch { return []; }
    }

    private void Write()
    {
        // A failed write only logs, so the in-memory queue can be ahead of the file until the next
        // successful write.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(_items, Json)); }
        catch (Exception ex) { CrashLog.Write(ex); }
    }
}
