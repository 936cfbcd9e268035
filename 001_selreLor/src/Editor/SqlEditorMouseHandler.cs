/*
 * Runs the Tools.OpenDefinition command when the left mouse button is released over a text view
 * while Ctrl is held. The constructor subscribes to the view's mouse-up and Closed events.
 * Dispose, called when the view closes, unsubscribes both. Exceptions from the command are
 * ignored.
 */
using System;
using System.Windows.Input;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;

namespace selreLor.Editor
{
    internal sealed class SqlEditorMouseHandler : IDisposable
    {
        private readonly IWpfTextView _textView;
        private readonly DTE _dte;

        public SqlEditorMouseHandler(IWpfTextView textView, DTE dte)
        {
            _textView = textView;
            _dte = dte;
            _textView.VisualElement.MouseLeftButtonUp += OnMouseLeftButtonUp;
            _textView.Closed += OnTextViewClosed;
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Other modifiers may also be held; only the Ctrl bit is checked.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return;

            try
            {
                _dte.ExecuteCommand("Tools.OpenDefinition");
            }
            catch
            {
            }
        }

        private void OnTextViewClosed(object sender, EventArgs e)
        {
            Dispose();
        }

        public void Dispose()
        {
            _textView.VisualElement.MouseLeftButtonUp -= OnMouseLeftButtonUp;
            _textView.Closed -= OnTextViewClosed;
        }
    }
}
