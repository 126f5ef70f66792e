namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>One async lock a key; without useLock, LockAsync doesn't wait.</summary>
public class AsyncLockWithKey(bool useLock)
{
    /// <summary>
    /// Users counts holders and waiters, so an entry goes only when neither remains.
    /// </summary>
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        if (!useLock)
            return new Releaser(() => { });

        SemaphoreSlim semaphore;
        lock (_locks)
        {
            // The count rises under the dictionary lock before the wait, so another caller's Leave
            // cannot remove this semaphore in between.
            var entry = _locks.TryGetValue(key, out var existing) ? existing : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed wait still undoes the count.
            Leave(key);
            throw;
        }

        return new Releaser(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entry.Users == 1)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        private Action? _release = release;

        /// <summary>
        /// Exchange makes a second Dispose do nothing, so the semaphore is never released twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
