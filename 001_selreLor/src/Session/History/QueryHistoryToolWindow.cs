/*
 * Hosts QueryHistoryControl in a tool window titled Query History and intercepts shell commands
 * through IOleCommandTarget. Only the standard PaneActivateDocWindow command is claimed.
 * QueryStatus reports it as enabled and supported, and Exec handles it by closing the window's
 * frame without a save prompt. Every other command gets a not-supported result, so the shell
 * routes it elsewhere.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace selreLor.Session.History
{
    [Guid("39E2392F-466D-4C07-A41E-343C1D44EEA1")]
    internal sealed class QueryHistoryToolWindow : ToolWindowPane, IOleCommandTarget
    {
        private const int CommandNotSupported = (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        private const uint ActivateDocumentWindowCommandId = (uint)VSConstants.VSStd97CmdID.PaneActivateDocWindow;
        private const uint CloseFrameOptions = (uint)__FRAMECLOSE.FRAMECLOSE_NoSave;

        /// <summary>
        /// Each pane instance creates its own control; base(null) passes no service provider.
        /// </summary>
        public QueryHistoryToolWindow() : base(null)
        {
            Caption = "Query History";
            Content = new QueryHistoryControl();
        }

        int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            // Only the first command in the batch is checked, and the cCmds test avoids reading an
            // empty array.
            if (cCmds > 0 && IsActivateDocumentWindowCommand(pguidCmdGroup, prgCmds[0].cmdID))
            {
                prgCmds[0].cmdf = (uint)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
                return VSConstants.S_OK;
            }

            return CommandNotSupported;
        }

        int IOleCommandTarget.Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (!IsActivateDocumentWindowCommand(pguidCmdGroup, nCmdID))
            {
                return CommandNotSupported;
            }

            CloseToolWindow();
            return VSConstants.S_OK;
        }

        private static bool IsActivateDocumentWindowCommand(Guid commandGroup, uint commandId)
        {
            return commandGroup == VSConstants.GUID_VSStandardCommandSet97
                   && commandId == ActivateDocumentWindowCommandId;
        }

        private void CloseToolWindow()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CloseToolWindow));
#pragma warning disable VSTHRD100
            // If Frame is not an IVsWindowFrame, nothing closes, but Exec still reports success.
            if (!(Frame is IVsWindowFrame frame))
                return;

            frame.CloseFrame(CloseFrameOptions);
#pragma warning restore VSTHRD100
        }
    }
}
