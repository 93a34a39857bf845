/*
 * Keeps expenses created offline in a JSON file in app data and sends them to the API once
 * internet access is present. The constructor loads the file and starts a flush whenever
 * connectivity reports internet. AddAsync, RemoveAsync and FlushAsync share one semaphore, replace
 * _items with a new list and rewrite the file, then raise Changed outside the lock. FlushAsync
 * posts the current user's unflagged items in order, uploads any receipt photo, drops accepted
 * items and flags refused ones with an Error, which RetryAsync clears before flushing again.
 */
using System.IO;
using System.Text.Json;
using PrivaVio.Core.DTOs;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace PrivaVio.MAUI.Services;

/// <summary>
/// One queued expense. ClientId identifies it in the queue and is copied into the request when
/// posted; a non-null Error keeps it out of flushing.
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
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly IApiService _api;
    private readonly IAuthService _auth;
    /// <summary>
    /// Every writer of _items holds this, but FlushAsync only tries it and gives up when it is
    /// busy.
    /// </summary>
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

    public IReadOnlyList<PendingExpense> Items => _items;

    /// <summary>
    /// Guid.Empty when the signed-in id is absent or not a Guid, which makes FlushAsync send
    /// nothing.
    /// </summary>
    private Guid CurrentUserId => Guid.TryParse(_auth.CurrentUserId, out var id) ? id : Guid.Empty;

    public IReadOnlyList<PendingExpense> ForGroup(Guid groupId) =>
        _items.Where(i => i.GroupId == groupId && i.UserId == CurrentUserId).ToList();

    public async Task AddAsync(PendingExpense item)
    {
        await _lock.WaitAsync();
        try
        {
            // An item with the same ClientId is replaced rather than duplicated, and the
            // replacement goes to the end of the list.
            _items = _items.Where(i => i.ClientId != item.ClientId).Append(item).ToList();
            Write();
        }
        finally
        {
            _lock.Release();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task RemoveAsync(Guid clientId)
    {
        await _lock.WaitAsync();
        try
        {
            // The receipt files of matching items are deleted before the entries are dropped,
            // since nothing keeps their paths afterward.
            foreach (var item in _items.Where(i => i.ClientId == clientId))
                ReceiptPhotos.Delete(item.ReceiptPath);
            _items = _items.Where(i => i.ClientId != clientId).ToList();
            Write();
        }
        finally
        {
            _lock.Release();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task<int> FlushAsync()
    {
        var user = CurrentUserId;
        if (user == Guid.Empty
            || _items.All(i => i.UserId != user)
            || Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            return 0;
        // Zero timeout: if an add, remove or another flush holds the lock, this returns 0 at once
        // without raising Changed.
        if (!await _lock.WaitAsync(0)) return 0;

        // A network failure, a server error, an expired session or throttling is
        // worth retrying later; anything else is a refusal of this item.
        bool FailureIsTransient() =>
            _api.LastFailureWasNetwork
            || _api.LastStatusCode is not int status
            || status >= 500 || status == 401 || status == 429;

        var sent = 0;
        try
        {
            // Items with an Error are skipped until RetryAsync clears it. The loop puts a new list
            // in _items for each change, so a reader's list is never changed under it.
            foreach (var item in _items.Where(i => i.Error is null && i.UserId == user).ToList())
            {
                var result = await _api.PostAsync<CreateExpenseRequest, object>(
                    "expenses", item.Request with { ClientId = item.ClientId });

                // The receipt goes up only after the expense post succeeds, and its path uses the
                // ClientId as the expense id.
                if (result is not null && item.ReceiptPath is not null && File.Exists(item.ReceiptPath))
                {
                    var bytes = await File.ReadAllBytesAsync(item.ReceiptPath);
                    var uploaded = await _api.PutBytesAsync<ExpenseDto>(
                        $"expenses/{item.ClientId}/receipt", bytes, ReceiptPhotos.ContentTypeOf(item.ReceiptPath));
                    // A transient receipt failure stops the flush with the already posted item
                    // still queued, so a later flush posts it again with the same ClientId. A
                    // permanent refusal is only logged, and the item is still removed below.
                    if (uploaded is null && FailureIsTransient()) break;
                    if (uploaded is null)
                        CrashLog.Write(new InvalidOperationException(
                            $"Receipt photo refused for expense {item.ClientId}: {_api.LastError}"));
                }

                if (result is not null)
                {
                    ReceiptPhotos.Delete(item.ReceiptPath);
                    _items = _items.Where(i => i.ClientId != item.ClientId).ToList();
                    sent++;
                }
                else
                {
                    // Example: status 503, or no status at all, stops the loop and leaves this
                    // item and the ones after it untouched; status 400 flags only this item and
                    // the loop goes on.
                    if (FailureIsTransient()) break;
                    _items = _items.Select(i => i.ClientId == item.ClientId ? item with { Error = _api.LastError ?? "Refused" } : i).ToList();
                }
            }
            // Written once after the loop, including after a break, so the items removed or
            // flagged before the stop are saved.
            Write();
        }
        finally
        {
            _lock.Release();
        }

        if (sent > 0) DataChangeTracker.MarkChanged();
        Changed?.Invoke(this, EventArgs.Empty);
        return sent;
    }

    public async Task RetryAsync(Guid clientId)
    {
        // Reads _items without the lock and ignores unknown ids. AddAsync moves the item to the
        // end of the queue; if the lock is busy, the flush returns 0 and the item waits for the
        // next one.
        var index = _items.FindIndex(i => i.ClientId == clientId);
        if (index < 0) return;
        await AddAsync(_items[index] with { Error = null });
        await FlushAsync();
    }

    private static List<PendingExpense> Read()
    {
        try
        {
            // A missing file, a null result, or any read or parse error gives an empty queue.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<PendingExpense>>(File.ReadAllText(FilePath), Json) ?? new List<PendingExpense>()
                : new List<PendingExpense>();
        }
        catch
        {
            return new List<PendingExpense>();
        }
    }

    private void Write()
    {
        try
        {
            // Exceptions are logged, not thrown, so callers carry on with the in-memory list even
            // when the file was not updated.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_items, Json));
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }
}
