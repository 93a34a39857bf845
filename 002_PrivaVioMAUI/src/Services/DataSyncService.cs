/*
 * Runs a sync step guarded by the IsSyncing flag: a call made while another is running returns
 * immediately, and the finally block clears the flag even when the awaited work throws.
 */
namespace PrivaVio.MAUI.Services;

public interface IDataSyncService
{
    bool IsSyncing { get; }
    Task SyncAsync();
}

public class DataSyncService : IDataSyncService
{
    private readonly IApiService _apiService;
    private bool _isSyncing;

    public DataSyncService(IApiService apiService)
    {
        _apiService = apiService;
    }

    public bool IsSyncing => _isSyncing;

    public async Task SyncAsync()
    {
        if (_isSyncing)
            return;

        _isSyncing = true;
        try
        {
            await Task.Delay(100);
        }
        finally
        {
            _isSyncing = false;
        }
    }
}
