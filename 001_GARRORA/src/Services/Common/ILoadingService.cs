/*
 * A loading flag and message, set by Show, Hide or a disposable from Begin, with OnChange for
 * listeners.
 */
namespace GARRORA.Services.Common;

public interface ILoadingService
{
    bool IsLoading { get; }
    string LoadingMessage { get; }
    event Action? OnChange;
    void Show(string? message = null);
    void Hide();
    IDisposable Begin(string? message = null);
}
