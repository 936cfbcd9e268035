/*
 * Defines a tool window titled Find Usages that hosts a FindUsagesControl and takes part in the
 * shell's command routing. Through IOleCommandTarget it claims only the standard
 * activate-document-window command, and when that command runs it closes its own frame.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace selreLor.Search.FindUsages
{
    /// <summary>
    /// The GUID identifies this tool window type to the shell when the package creates or shows it.
    /// </summary>
    [Guid("0B2D51F9-A109-4FB5-9104-8031C901D684")]
    internal sealed class FindUsagesToolWindow
        : ToolWindowPane,
          IOleCommandTarget
    {
        private const uint ActivateDocumentWindowCommandId =
            (uint)VSConstants.VSStd97CmdID.PaneActivateDocWindow;

        /// <summary>
        /// No service provider is passed to the base, and the content is a fresh control created
        /// with the window.
        /// </summary>
        public FindUsagesToolWindow()
            : base(null)
        {
            Caption = "Find Usages";

            Content =
                new FindUsagesControl();
        }

        int IOleCommandTarget.QueryStatus(
            ref Guid pguidCmdGroup,
            uint cCmds,
            OLECMD[] prgCmds,
            IntPtr pCmdText)
        {
            // Only the first command in the array is examined. When it is the
            // activate-document-window command, it is reported as supported and enabled; anything
            // else is reported as not supported, so the shell looks elsewhere.
            if (cCmds > 0
                && IsActivateDocumentWindowCommand(
                    pguidCmdGroup,
                    prgCmds[0].cmdID))
            {
                prgCmds[0].cmdf =
                    (uint)(
                        OLECMDF.OLECMDF_SUPPORTED
                        | OLECMDF.OLECMDF_ENABLED);

                return VSConstants.S_OK;
            }

            return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        int IOleCommandTarget.Exec(
            ref Guid pguidCmdGroup,
            uint nCmdID,
            uint nCmdexecopt,
            IntPtr pvaIn,
            IntPtr pvaOut)
        {
            if (!IsActivateDocumentWindowCommand(
                    pguidCmdGroup,
                    nCmdID))
            {
                return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
            }

            // The command is handled by closing this window.
            CloseToolWindow();

            return VSConstants.S_OK;
        }

        private static bool IsActivateDocumentWindowCommand(
            Guid commandGroup,
            uint commandId)
        {
            return commandGroup
                       == VSConstants.GUID_VSStandardCommandSet97
                   && commandId
                       == ActivateDocumentWindowCommandId;
        }

        private void CloseToolWindow()
        {
            ThreadHelper.ThrowIfNotOnUIThread(
                nameof(CloseToolWindow));

            // With no frame, there is nothing to close.
            if (!(Frame
                  is IVsWindowFrame windowFrame))
            {
                return;
            }

            // NoSave closes the frame without a save prompt.
            const uint FrameCloseFlags =
                (uint)__FRAMECLOSE.FRAMECLOSE_NoSave;

            windowFrame.CloseFrame(
                FrameCloseFlags);
        }
    }
}
