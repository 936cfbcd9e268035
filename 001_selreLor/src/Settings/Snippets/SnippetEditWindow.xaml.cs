/*
 * Modal dialog that edits a snippet's shortcut, text and enabled flag; CursorOffset is neither
 * shown nor changed here. Callers fill it with LoadSnippet, call ShowDialog and read the three
 * properties when that returns true.
 */
using System;
using System.Windows;

namespace selreLor.Settings.Snippets
{
    public partial class SnippetEditWindow : Window
    {
        public string Shortcut
        {
            get
            {
                // Surrounding whitespace is trimmed from the shortcut, so "  sel " comes back as
                // "sel"; the snippet text is returned untouched.
                return txtShortcut.Text?.Trim();
            }
        }

        public string SnippetText
        {
            get
            {
                return txtSnippet.Text;
            }
        }

        public bool IsEnabled
        {
            get
            {
                // An indeterminate check box counts as disabled.
                return chkEnabled.IsChecked == true;
            }
        }

        public SnippetEditWindow()
        {
            InitializeComponent();
        }

        internal void LoadSnippet(SnippetSetting snippet)
        {
            if (snippet == null)
                return;

            txtShortcut.Text = snippet.Shortcut;
            txtSnippet.Text = snippet.Text;
            chkEnabled.IsChecked = snippet.IsEnabled;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Both fields must hold non-whitespace text. On failure the dialog stays open and
            // focus moves to the box that failed.
            if (string.IsNullOrWhiteSpace(txtShortcut.Text))
            {
                MessageBox.Show(
                    this,
                    "Shortcut cannot be empty.",
                    "selreLor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtShortcut.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(txtSnippet.Text))
            {
                MessageBox.Show(
                    this,
                    "Snippet cannot be empty.",
                    "selreLor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtSnippet.Focus();
                return;
            }

            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
