/*
 * Reference-counted busy indicator. Each Show raises the count and each Hide lowers it, so
 * overlapping operations keep IsLoading true until the last one ends. Begin pairs a Show with a
 * disposable scope that calls Hide.
 */
namespace GARRORA.Services.Common;

public class LoadingService : ILoadingService
{
    private int _busyCount;

    public bool IsLoading => _busyCount > 0;
    public string? LoadingMessage { get; private set; }

    // Raised whenever the loading state changes
    public event Action? OnChange; 

    public void Show(string? message = null)
    {
        Interlocked.Increment(ref _busyCount);
        // A blank message keeps the earlier one. For example, Show("Saving") then Show() still
        // shows "Saving".
        if (!string.IsNullOrWhiteSpace(message))
        {
            LoadingMessage = message;
        }
        OnChange?.Invoke(); // Broadcasts "Loading started!"
    }

    public void Hide()
    {
        // An extra Hide at zero does nothing and raises no event.
        if (_busyCount > 0)
        {
            Interlocked.Decrement(ref _busyCount);
            // For example, after two Shows and one Hide the count is 1, so the message stays but
            // OnChange still fires.
            if (_busyCount == 0)
            {
                LoadingMessage = null;
            }
            OnChange?.Invoke(); // Broadcasts "Loading finished!"
        }
    }

    // Shows the indicator until the returned scope is disposed
    public IDisposable Begin(string? message = null)
    {
        Show(message);
        return new LoadingScope(this);
    }

    private sealed class LoadingScope : IDisposable
    {
        private readonly LoadingService _service;
        private bool _disposed;

        public LoadingScope(LoadingService service) => _service = service;

        public void Dispose()
        {
            // Repeated Dispose calls Hide only once, so one scope lowers the count by exactly one.
            if (!_disposed)
            {
                _disposed = true;
                _service.Hide();
            }
        }
    }
}
