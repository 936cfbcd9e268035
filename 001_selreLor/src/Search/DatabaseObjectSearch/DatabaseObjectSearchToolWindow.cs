/*
 * Hosts the Database Object Search control in an SSMS tool window. It also intercepts one shell
 * command: when the standard "activate document window" command is routed to this pane, the pane
 * closes itself without saving.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Runtime.InteropServices;

namespace selreLor.Search.DatabaseObjectSearch
{
    /// <summary>
    /// The GUID identifies this pane type to the shell.
    /// </summary>
    [Guid("721FD057-075B-40D9-B672-524371F4CF74")]
    internal sealed class DatabaseObjectSearchToolWindow
        : ToolWindowPane,
          IOleCommandTarget
    {
        public DatabaseObjectSearchToolWindow()
            : base(null)
        {
            Caption = "Database Object Search";
            Content = new DatabaseObjectSearchControl(this);
        }

        /// <summary>
        /// Reports only the activate-document-window command as supported and enabled, and checks
        /// only the first entry in prgCmds. Every other command returns not-supported, so the shell
        /// routes it elsewhere.
        /// </summary>
        int IOleCommandTarget.QueryStatus(
            ref Guid pguidCmdGroup,
            uint cCmds,
            OLECMD[] prgCmds,
            IntPtr pCmdText)
        {
            if (cCmds > 0 && IsActivateDocumentWindowCommand(pguidCmdGroup, prgCmds[0].cmdID))
            {
                prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED |
                                  (uint)OLECMDF.OLECMDF_ENABLED;

                return VSConstants.S_OK;
            }

            return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        /// <summary>
        /// Executing the activate-document-window command closes this window. Any other command
        /// returns not-supported.
        /// </summary>
        int IOleCommandTarget.Exec(
            ref Guid pguidCmdGroup,
            uint nCmdID,
            uint nCmdexecopt,
            IntPtr pvaIn,
            IntPtr pvaOut)
        {
            if(!IsActivateDocumentWindowCommand(pguidCmdGroup, nCmdID))
            {
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
            }

            CloseSearchWindow();
            return VSConstants.S_OK;
        }

        private static bool IsActivateDocumentWindowCommand(
            Guid commandGroup,
            uint commandId)
        {
            return commandGroup == VSConstants.GUID_VSStandardCommandSet97 &&
                   commandId == (uint)VSConstants.VSStd97CmdID.PaneActivateDocWindow;
        }

        /// <summary>
        /// If Frame is not yet an IVsWindowFrame, there is no frame to close and nothing happens.
        /// </summary>
        private void CloseSearchWindow()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (!(Frame is IVsWindowFrame windowFrame))
            {
                return;
            }

            windowFrame.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave);
        }
    }
}
