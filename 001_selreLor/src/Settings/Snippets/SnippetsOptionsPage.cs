/*
 * Options page that shows SnippetsOptionsControl inside a Windows Forms host. The control and host
 * are built on the first request for Window and then reused. Activation reloads the control from
 * SettingsService, and Apply writes it back.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace selreLor.Settings.Snippets
{
    internal sealed class SnippetsOptionsPage : DialogPage
    {
        private SnippetsOptionsControl _control;
        private System.Windows.Forms.Integration.ElementHost _host;

        protected override IWin32Window Window
        {
            get
            {
                if (_control == null)
                    _control = new SnippetsOptionsControl();

                if (_host == null)
                {
                    _host = new System.Windows.Forms.Integration.ElementHost
                    {
                        Dock = DockStyle.Fill,
                        Child = _control
                    };
                }

                return _host;
            }
        }

        protected override void OnActivate(CancelEventArgs e)
        {
            // Reloading on each activation throws away edits that were not applied; the null check
            // skips any activation that happens before the control exists.
            _control?.LoadSettings();
            base.OnActivate(e);
        }

        protected override void OnApply(PageApplyEventArgs e)
        {
            _control?.SaveSettings();
            base.OnApply(e);
        }
    }
}
