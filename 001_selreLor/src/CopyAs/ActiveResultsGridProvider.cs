/*
 * Finds the results grid the user is working in within the active query window. GetActiveGrid goes
 * from the shell's selection monitor to the current document frame, then its document view, then a
 * TabPageHost property read by reflection, then the selected tab page. It returns null as soon as
 * any step yields nothing. FindGridControl then searches that page's control tree.
 */
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.Grid;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace selreLor.CopyAs
{
    internal static class ActiveResultsGridProvider
    {
        public static GridControl GetActiveGrid()
        {
            var selectionMonitor =
                ServiceProvider.GlobalProvider.GetService(
                    typeof(SVsShellMonitorSelection))
                as IVsMonitorSelection;

            if (selectionMonitor == null)
                return null;

            selectionMonitor.GetCurrentElementValue(
                (uint)VSConstants.VSSELELEMID.SEID_DocumentFrame,
                out var frameObject);

            if (!(frameObject is IVsWindowFrame frame))
                return null;

            // A negative return is a failing HRESULT and is treated like a missing view.
            if (frame.GetProperty(
                    (int)__VSFPROPID.VSFPROPID_DocView,
                    out var docData) < 0)
            {
                return null;
            }

            if (docData == null)
                return null;

            // The property is looked up on the runtime type of the view, public or not, so a view
            // type without it ends the search with null.
            var tabPageHostProperty =
                docData.GetType().GetProperty(
                    "TabPageHost",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

            if (tabPageHostProperty == null)
                return null;

            if (!(tabPageHostProperty.GetValue(docData) is TabControl tabControl))
                return null;

            if (tabControl.SelectedTab == null)
                return null;

            return FindGridControl(tabControl.SelectedTab);
        }

        /// <summary>
        /// Depth-first search that returns the first grid that has focus or holds a focused child.
        /// An unfocused grid is still searched below, and null means no grid on the page has focus.
        /// </summary>
        private static GridControl FindGridControl(Control parent)
        {
            if (parent is GridControl grid)
            {
                if (grid.Focused || grid.ContainsFocus)
                    return grid;
            }

            foreach (Control child in parent.Controls)
            {
                var result = FindGridControl(child);

                if (result != null)
                    return result;
            }

            return null;
        }
    }
}
