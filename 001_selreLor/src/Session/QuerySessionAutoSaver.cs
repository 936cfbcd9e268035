/*
 * Saves the query session every 30 seconds, and once more when the environment begins shutting
 * down. The timer fires on a thread-pool thread and switches to the UI thread before taking the
 * snapshot, which reads editor state. Start must run on the UI thread before any saving happens,
 * and Dispose unhooks both triggers.
 */
using System;
using System.Threading;

using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace selreLor.Session
{
    internal sealed class QuerySessionAutoSaver : IDisposable
    {
        private readonly DTE _dte;
        private readonly QuerySessionManager _manager;

        private Timer _timer;
        /// <summary>
        /// Kept in a field so the event source stays referenced while subscribed, and so Dispose
        /// can unsubscribe from the same object.
        /// </summary>
        private DTEEvents _dteEvents;
        /// <summary>
        /// Set before a timer save is queued and cleared once it finishes, so a tick that arrives
        /// while a save is still pending or running is dropped instead of stacking up.
        /// </summary>
        private bool _isSaving;

        public QuerySessionAutoSaver(DTE dte)
        {
            _dte = dte;
            _manager = new QuerySessionManager(dte);
        }

        public void Start()
        {
            ThreadHelper.ThrowIfNotOnUIThread("Start");

            _dteEvents = _dte.Events.DTEEvents;
            _dteEvents.OnBeginShutdown += OnBeginShutdown;

            _timer = new Timer(
                OnTimer,
                null,
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30));
        }

        private void OnTimer(object state)
        {
            if (_isSaving)
                return;

            _isSaving = true;

            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    SaveCurrentSession();
                }
                catch
                {
                }
                finally
                {
                    _isSaving = false;
                }
            });
        }

        private void OnBeginShutdown()
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnBeginShutdown");
            try
            {
                SaveCurrentSession();
            }
            catch
            {
            }
        }

        private void SaveCurrentSession()
        {
            ThreadHelper.ThrowIfNotOnUIThread("SaveCurrentSession");
            // With no open documents there is nothing to capture, so storage is left untouched.
            if (_dte?.Documents == null ||
                _dte.Documents.Count == 0)
            {
                return;
            }

            var session = _manager.CreateSnapshot();

            // A snapshot with no SQL documents is not written; QuerySessionManager.SaveSnapshot,
            // by contrast, writes even an empty one.
            if (session.Queries.Count > 0)
            {
                QuerySessionStorage.Save(session);
            }
        }

        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread("Dispose");

            _timer?.Dispose();
            _timer = null;

            if (_dteEvents != null)
            {
                _dteEvents.OnBeginShutdown -= OnBeginShutdown;
                _dteEvents = null;
            }
        }
    }
}
