/*
 * Runs background update checks: it waits one minute after Start, then checks every six hours
 * until cancelled or stopped. UpdateAvailable is raised once per newer version, on whatever thread
 * the check continues on. A semaphore makes a check that finds another one in progress return at
 * once. Dispose and StopForCurrentSession both cancel the shared token, which ends any pending
 * delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using selreLor.Diagnostics;

namespace selreLor.Updates
{
    internal sealed class AutomaticUpdateChecker : IDisposable
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly SemaphoreSlim checkLock = new SemaphoreSlim(1, 1);
        private readonly TimeSpan startupDelay = TimeSpan.FromMinutes(1);
        private readonly TimeSpan checkInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// Kept only in memory for this instance; it starts null, so the first newer version found
        /// is always reported.
        /// </summary>
        private string lastNotifiedVersion;
        private bool _stopForCurrentSession;
        private int _started;

        public event Action<UpdateInfo> UpdateAvailable;

        public void Start()
        {
            // The atomic exchange makes any call after the first a no-op, even when calls race.
            if (Interlocked.Exchange(ref _started, 1) != 0)
                return;

            // The task is discarded. RunAsync absorbs cancellation, and CheckAsync logs its own
            // failures, so no exception is left unobserved.
            _ = RunAsync(cancellation.Token);
        }

        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                // Cancelling during either delay throws OperationCanceledException, which the
                // catch below turns into a normal exit.
                await Task.Delay(startupDelay, token);

                while (!token.IsCancellationRequested && !_stopForCurrentSession)
                {
                    await CheckAsync(token);

                    if (_stopForCurrentSession || token.IsCancellationRequested)
                        break;

                    await Task.Delay(checkInterval, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task CheckAsync(CancellationToken token)
        {
            // Do not let a slow request overlap the next scheduled check.
            if (!await checkLock.WaitAsync(0, token))
                return;

            try
            {
                // GetLatestAsync takes no token, so cancellation does not abort a request that is
                // already in flight; it only stops later iterations.
                var update = await UpdateService.GetLatestAsync();

                if (!UpdateService.IsNewVersionAvailable(update))
                    return;

                // Automatic checks stay quiet after the user has been notified about this release.
                if (string.Equals(
                        lastNotifiedVersion,
                        update.Version,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                lastNotifiedVersion = update.Version;

                // The version is recorded before the event is raised, so a handler that throws
                // still counts as notified.
                UpdateAvailable?.Invoke(update);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Notification must never interrupt the user's SQL work.
                GardeRia.Error(
                    ex,
                    "selreLor.Updates.AutomaticUpdateChecker.CheckAsync");
            }
            finally
            {
                checkLock.Release();
            }
        }

        public void Dispose()
        {
            cancellation.Cancel();
        }

        /// <summary>
        /// The flag also ends the loop when the token was already observed, and Cancel wakes a
        /// pending delay immediately.
        /// </summary>
        public void StopForCurrentSession()
        {
            _stopForCurrentSession = true;
            cancellation.Cancel();
        }
    }
}
