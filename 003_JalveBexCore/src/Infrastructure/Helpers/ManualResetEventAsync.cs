/*
 * An awaitable manual-reset event. Waiters get the current TaskCompletionSource's task and Set
 * completes it. Reset swaps in a fresh source only if the current one has completed, and retries
 * the compare-and-exchange when another thread swapped first.
 */
namespace JalveBex.Core.Infrastructure.Helpers;

/// <summary>
/// https://stackoverflow.com/a/39653444
/// </summary>
public class ManualResetEventAsync
{
    private volatile TaskCompletionSource<bool> _tcs = new();

    public ManualResetEventAsync(bool initialState)
    {
        if (initialState)
            Set();
    }

	public Task WaitAsync() => _tcs.Task;
	public Task WaitAsync(CancellationToken cancellationToken) => WaitAsync().WaitAsync(cancellationToken);

	public void Set() => _tcs.TrySetResult(true);

	public void Reset()
    {
        while (true)
        {
            var tcs = _tcs;
            if (!tcs.Task.IsCompleted || Interlocked.CompareExchange(ref _tcs, new TaskCompletionSource<bool>(), tcs) == tcs) 
                return;
        }
    }
}
