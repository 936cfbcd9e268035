/*
 * The Visual Studio package entry point. It is registered to load in the background when no
 * solution is open, and it declares three tool windows and two option pages. InitializeAsync
 * registers every command on the main thread, starts the automatic update checker and creates the
 * SQL editor filters. Only for authorized users does it also restore and autosave query sessions.
 * The first update found stops further checks, is stored as pending, and is shown at once or after
 * the main window leaves the minimized state. Only one notification window exists at a time.
 * Dispose stops the checker and autosaver and removes the state handler.
 */
using selreLor.Commands;
using selreLor.Diagnostics;
using selreLor.Editor;
using selreLor.Features;
using selreLor.Search.DatabaseObjectSearch;
using selreLor.Search.FindUsages;
using selreLor.Security;
using selreLor.Session;
using selreLor.Session.History;
using selreLor.Settings;
using selreLor.Settings.Snippets;
using selreLor.Snippets;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Window = System.Windows.Window;
using WindowState = System.Windows.WindowState;

namespace selreLor
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Microsoft.VisualStudio.Shell.ProvideMenuResource("Menus.ctmenu", version: 1)]
    [ProvideAutoLoad(
        UIContextGuids80.NoSolution,
        PackageAutoLoadFlags.BackgroundLoad
    )]
    [ProvideToolWindow(
        typeof(QueryHistoryToolWindow)
    )]
    [ProvideToolWindow(
        typeof(DatabaseObjectSearchToolWindow)
    )]
    [ProvideToolWindow(
        typeof(FindUsagesToolWindow)
    )]
    [ProvideOptionPage(
        typeof(GeneralOptionsPage),
        "selreLor",
        "General",
        0,
        0,
        true
    )]
    [ProvideOptionPage(
        typeof(SnippetsOptionsPage),
        "selreLor",
        "Snippets",
        0,
        0,
        true
    )]
    [Guid(PackageGuidString)]
    public sealed class selreLorPackage : AsyncPackage
    {

        /// <summary>
        /// selreLorPackage GUID string.
        /// </summary>
        public const string PackageGuidString = "992ef58f-26cc-4ab5-8c86-19a6b79a1eaa";
        #region Package Members

        SqlEditorFilterManager _sqlEditorFilterManager;
        QuerySessionAutoSaver _querySessionAutoSaver;
        QuerySessionRestorer _querySessionRestorer;
        Updates.AutomaticUpdateChecker _automaticUpdateChecker;
        Updates.UpdateNotificationWindow _updateNotification;
        /// <summary>
        /// Holds at most one update waiting to be shown; a newer report overwrites it, and showing
        /// clears it.
        /// </summary>
        Updates.UpdateInfo _pendingUpdate;
        Window _mainWindow;

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to monitor for initialization cancellation, which can occur when VS is shutting down.</param>
        /// <param name="progress">A provider for progress updates.</param>
        /// <returns>A task representing the async work of package initialization, or an already completed task if there is none. Do not return null from this method.</returns>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Command registration and the window handling below need the main thread.
            await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // When the authorization flag is off, every user counts as authorized. The result only
            // gates the session features at the end; commands, update checks and editor filters
            // are set up regardless.
            bool isAuthorized =
                !FeatureFlags.EnableUserAuthorization
                || UserAuthorizationService.IsCurrentUserAuthorized();

            // Commands
            await SelreLorMenuCommand.InitializeAsync(this);
            await FormatSqlCommand.InitializeAsync(this);
            await SnippetCommand.InitializeAsync(this);
            await AliasCommand.InitializeAsync(this);
            await DuplicateCommand.InitializeAsync(this);
            await ShowConnectionInfoCommand.InitializeAsync(this);
            await OpenDefinitionCommand.InitializeAsync(this);
            await SaveQuerySessionCommand.InitializeAsync(this);
            await QueryHistoryCommand.InitializeAsync(this);
            await DatabaseObjectSearchCommand.InitializeAsync(this);
            await FindUsagesCommand.InitializeAsync(this);
            await OpenDefinitionContextCommand.InitializeAsync(this);
            await FindUsagesContextCommand.InitializeAsync(this);
            await CopyAsSqlInCommand.InitializeAsync(this);
            await CopyAsSqlValuesCommand.InitializeAsync(this);
            await CopyAsCsvCommand.InitializeAsync(this);
            await CopyAsJsonCommand.InitializeAsync(this);
            await CopyAsCSharpListCommand.InitializeAsync(this);
            await SendFeedbackCommand.InitializeAsync(this);
            await AboutCommand.InitializeAsync(this);
            await CheckForUpdatesCommand.InitializeAsync(this);

            _automaticUpdateChecker = new Updates.AutomaticUpdateChecker();
            _automaticUpdateChecker.UpdateAvailable += updateInfo =>
            {
                // The first reported update ends background checking for the session, so the
                // handler runs at most once per checker.
                _automaticUpdateChecker.StopForCurrentSession();

                // Do not block the checker while waiting for Visual Studio's UI to finish loading.
                JoinableTaskFactory.RunAsync(async () =>
                {
                    try
                    {
                        await JoinableTaskFactory.SwitchToMainThreadAsync();
                        // The update is stored before any early return, so a later state change
                        // can still pick it up.
                        _pendingUpdate = updateInfo;
                        _mainWindow = System.Windows.Application.Current?.MainWindow;

                        if (_mainWindow is null)
                        {
                            return;
                        }

                        if (_mainWindow.WindowState == WindowState.Minimized)
                        {
                            // Duplicate subscriptions can happen after a package reload. Show the most recent update once.
                            _mainWindow.StateChanged -= MainWindow_StateChanged;
                            _mainWindow.StateChanged += MainWindow_StateChanged;
                            return;
                        }

                        // The main window is visible here, so the notification can be shown
                        // immediately.
                        ShowPendingUpdateNotification();
                    }
                    catch (Exception ex)
                    {
                        GardeRia.Error(ex, "selreLorPackage.UpdateAvailable");
                    }
                });
            };
            _automaticUpdateChecker.Start();
            await RefreshAutocompleteMetadataCommand.InitializeAsync(this);

            // SQL Editor filters
            _sqlEditorFilterManager = await SqlEditorFilterManager.CreateAsync(this);

            // Everything above stays active for unauthorized users; only query session restore and
            // autosave are skipped.
            if (!isAuthorized)
                return;

            var dteService = await GetServiceAsync(typeof(DTE));
            if (dteService is DTE dte)
            {
                if (FeatureFlags.EnableQuerySession)
                {
                    _querySessionRestorer = new QuerySessionRestorer(this, dte);
                    // Restoring finishes before the autosaver starts.
                    await _querySessionRestorer.RestoreAsync();

                    _querySessionAutoSaver = new QuerySessionAutoSaver(dte);
                    _querySessionAutoSaver.Start();
                }
            }
        }

        /// <summary>
        /// Unsubscribes as soon as the window is no longer minimized, so each subscription leads to
        /// at most one notification attempt.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (_mainWindow is null || _mainWindow.WindowState == WindowState.Minimized)
                return;

            _mainWindow.StateChanged -= MainWindow_StateChanged;
            ShowPendingUpdateNotification();
        }

        private void ShowPendingUpdateNotification()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (_pendingUpdate is null)
                return;

            if (_mainWindow is null)
                return;

            // SW_SHOWMINNOACTIVE can leave WPF with an empty bounding rectangle, which crashes Window.Show.
            if (_mainWindow.WindowState == WindowState.Minimized)
                return;

            // While a notification is open, the pending update is kept rather than shown twice.
            if (_updateNotification != null)
                return;

            // Clearing the pending update before showing prevents a second notification for the
            // same update.
            var updateInfo = _pendingUpdate;
            _pendingUpdate = null;

            _updateNotification = new Updates.UpdateNotificationWindow(updateInfo, _mainWindow);
            // Resetting the field on close allows a later pending update to be shown.
            _updateNotification.Closed += (_, _) => _updateNotification = null;
            _updateNotification.Show();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _automaticUpdateChecker?.Dispose();
                _querySessionAutoSaver?.Dispose();

                // The handler is removed because the main window outlives the package and would
                // otherwise keep calling into it.
                if (_mainWindow is not null)
                {
                    _mainWindow.StateChanged -= MainWindow_StateChanged;
                }
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
