namespace Ixvotix.Frontend.Web.Services;

/// <summary>Wakes the search coordinator when a search was queued or stopped.</summary>
internal sealed class SearchCoordinatorSignal
{
    /// <summary>
    /// Capacity one, so any number of notifications before a wait collapse into a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);

    public Task NotifyAsync()
    {
        // A full semaphore already holds an unconsumed wake-up, so the extra release is dropped.
        try { wake.Release(); }
        catch (SemaphoreFullException) { }
        return Task.CompletedTask;
    }

    /// <summary>Returns on a notification or after the timeout, whichever comes first.</summary>
    public async Task WaitAsync(TimeSpan timeout, CancellationToken ct) => await wake.WaitAsync(timeout, ct);
}
