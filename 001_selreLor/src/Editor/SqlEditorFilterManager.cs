/*
 * Attaches SQL editing helpers to each .sql text view that becomes active. CreateAsync stores the
 * new manager in the static Current and hooks WindowActivated. Each activation, plus one initial
 * try and up to five delayed retries, calls TryAttachToActiveView. That method keeps three
 * dictionaries keyed by view: command filters, Ctrl+click mouse handlers and completion
 * controllers. It adds each at most once per view and removes all three entries when the view
 * closes. TryCommitAutocomplete and TryExpandTableReference stop at the first entry that succeeds.
 */
using System.Threading.Tasks;
using EnvDTE;
using selreLor.Autocomplete;
using selreLor.Metadata;
using selreLor.Session;
using selreLor.Settings;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

namespace selreLor.Editor
{
    internal sealed class SqlEditorFilterManager
    {
        private readonly AsyncPackage _package;
        private readonly DTE _dte;
        private WindowEvents _windowEvents;
        /// <summary>
        /// Set by CreateAsync. It is left as it was when CreateAsync finds no DTE.
        /// </summary>
        private static SqlEditorFilterManager _current;

        public static SqlEditorFilterManager Current
        {
            get { return _current; }
        }
        /// <summary>
        /// Keyed by the legacy text view, so a view already in the command chain is not filtered
        /// twice.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<IVsTextView, SqlEditorCommandFilter> _filters
            = new System.Collections.Generic.Dictionary<IVsTextView, SqlEditorCommandFilter>();

        private readonly System.Collections.Generic.Dictionary<IWpfTextView, SqlEditorMouseHandler> _mouseHandlers
            = new System.Collections.Generic.Dictionary<IWpfTextView, SqlEditorMouseHandler>();

        private readonly System.Collections.Generic.Dictionary<IWpfTextView, SqlCompletionController> _completionControllers
            = new System.Collections.Generic.Dictionary<IWpfTextView, SqlCompletionController>();

        private SqlEditorFilterManager(AsyncPackage package, DTE dte)
        {
            _package = package;
            _dte = dte;
        }

        public static async Task<SqlEditorFilterManager> CreateAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            DTE dte = await package.GetServiceAsync(typeof(DTE)) as DTE;
            // Without DTE no manager is created and Current is not changed.
            if (dte == null)
                return null;

            var manager = new SqlEditorFilterManager(package, dte);
            _current = manager;
            manager.Initialize();
            return manager;
        }

        private void Initialize()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _windowEvents = _dte.Events.WindowEvents;
            _windowEvents.WindowActivated += OnWindowActivated;
            // One immediate attach covers a view that is already open. The retries then run in the
            // background; their task is not awaited.
            TryAttachToActiveView();
            RetryAttachToActiveViewAsync();
        }

        /// <summary>
        /// Waits 500 ms before each of up to five tries, about 2.5 seconds in all. It stops early
        /// once the active .sql view is in _filters. Each try switches back to the UI thread before
        /// touching DTE.
        /// </summary>
        private async Task RetryAttachToActiveViewAsync()
        {
            for (int i = 0; i < 5; i++)
            {
                await Task.Delay(500);
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                TryAttachToActiveView();

                if (_dte.ActiveDocument != null && _dte.ActiveDocument.Name.EndsWith(".sql", System.StringComparison.OrdinalIgnoreCase))
                {
                    var textManager = await _package.GetServiceAsync(typeof(SVsTextManager)) as IVsTextManager;
                    if (textManager != null)
                    {
                        // The 1 asks for the view that has focus, and the null buffer accepts a
                        // view of any buffer.
                        textManager.GetActiveView(1, null, out IVsTextView textViewCheck);
                        if (textViewCheck != null && _filters.ContainsKey(textViewCheck))
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// Besides attaching, stores the connection that SsmsConnectionService reports in
        /// QueryConnectionCache for an active .sql document. Exceptions there are swallowed, so
        /// they do not escape the event handler.
        /// </summary>
        private void OnWindowActivated(Window gotFocus, Window lostFocus)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            TryAttachToActiveView();

            try
            {
                Document activeDoc = _dte.ActiveDocument;
                if (activeDoc == null || !activeDoc.Name.EndsWith(".sql", System.StringComparison.OrdinalIgnoreCase))
                    return;

                var ssmsConn = SsmsConnectionService.GetActiveConnection();
                if (ssmsConn != null)
                {
                    QueryConnectionCache.Set(activeDoc, ssmsConn.ServerName, ssmsConn.DatabaseName, ssmsConn.AuthenticationType, ssmsConn.UserName);
                }
            }
            catch
            {
            }
        }

        private async void TryAttachToActiveView()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            if (_dte.ActiveDocument == null)
                return;

            if (!_dte.ActiveDocument.Name.EndsWith(".sql", System.StringComparison.OrdinalIgnoreCase))
                return;

            var textManager = await _package.GetServiceAsync(typeof(SVsTextManager)) as IVsTextManager;
            if (textManager == null)
                return;

            textManager.GetActiveView(1, null, out IVsTextView textView);
            if (textView == null)
                return;

            // A filter is stored only when Attach succeeds, so a failed attach is tried again on
            // the next activation or retry.
            if (!_filters.ContainsKey(textView))
            {
                var filter = new SqlEditorCommandFilter(_dte, textView);
                if (filter.Attach())
                {
                    _filters.Add(textView, filter);
                }
            }

            // Attach CTRL+Click handler
            var componentModel = await _package.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
            if (componentModel == null)
                return;

            IVsEditorAdaptersFactoryService adapterService = componentModel.GetService<IVsEditorAdaptersFactoryService>();
            if (adapterService == null)
                return;

            IWpfTextView wpfTextView = adapterService.GetWpfTextView(textView);
            if (wpfTextView == null)
                return;

            // The mouse handler and the close hook are created once per view. The Closed lambda
            // captures both view objects so it can remove their entries.
            if (!_mouseHandlers.ContainsKey(wpfTextView))
            {
                var mouseHandler = new SqlEditorMouseHandler(wpfTextView, _dte);
                _mouseHandlers.Add(wpfTextView, mouseHandler);

                // A closed view's entries are dropped, so closed views are neither kept nor
                // iterated by the commit and expand loops.
                wpfTextView.Closed += (sender, e) =>
                {
                    _filters.Remove(textView);
                    _mouseHandlers.Remove(wpfTextView);
                    _completionControllers.Remove(wpfTextView);
                };
            }

            // A controller is created only when autocomplete is enabled at the time the view is
            // first attached. Enabling it later affects only views attached after that.
            if (SettingsService.Current.EnableAutocomplete && !_completionControllers.ContainsKey(wpfTextView))
            {
                var completionController = new SqlCompletionController(wpfTextView);
                _completionControllers.Add(wpfTextView, completionController);
            }

            // Handed to the filter on every attach, so a filter inserted on a later try still gets
            // the view's controller.
            if (_completionControllers.TryGetValue(wpfTextView, out SqlCompletionController controller) &&
                _filters.TryGetValue(textView, out SqlEditorCommandFilter attachedFilter))
            {
                attachedFilter.SetCompletionHandler(controller);
            }
        }

        /// <summary>
        /// Commits in the first view whose list is open and accepts the commit. Views are visited
        /// in dictionary order.
        /// </summary>
        public bool TryCommitAutocomplete()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            foreach (var controller in _completionControllers.Values)
            {
                if (controller.IsOpen && controller.Commit())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each filter works on the DTE active document, not on its own view. So the first filter
        /// in the dictionary tries the expansion, and later ones try only if it returns false.
        /// </summary>
        public bool TryExpandTableReference()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            foreach (var filter in _filters.Values)
            {
                if (filter.TryExpandTableReference())
                    return true;
            }

            return false;
        }
    }
}
