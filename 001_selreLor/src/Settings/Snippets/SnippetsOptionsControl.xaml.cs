/*
 * WPF editor for the snippet list on the options page. LoadSettings copies each stored snippet
 * into a private list bound to the grid, and edits change only that copy. SaveSettings copies the
 * list back into SettingsService.Current and writes it out. Add and edit both use
 * SnippetEditWindow and reject a shortcut that another entry already uses, ignoring case.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace selreLor.Settings.Snippets
{
    public partial class SnippetsOptionsControl
    {
        /// <summary>
        /// Working copy whose items are never the objects inside SettingsService.Current, so
        /// unsaved edits do not reach the live settings.
        /// </summary>
        private List<SnippetSetting> _items =
            new List<SnippetSetting>();

        public SnippetsOptionsControl()
        {
            InitializeComponent();
        }

        public void LoadSettings()
        {
            var settings = SettingsService.Current;

            _items = settings.Snippets
                .Select(x => new SnippetSetting
                {
                    Shortcut = x.Shortcut,
                    Text = x.Text,
                    CursorOffset = x.CursorOffset,
                    IsEnabled = x.IsEnabled
                })
                .ToList();

            // The grid is bound to this very list, and List raises no change notifications, so
            // later adds and removals appear only after Items.Refresh.
            gridSnippets.ItemsSource = _items;
        }

        public void SaveSettings()
        {
            // Copies again so that edits made on the page after Apply do not alter the stored
            // objects.
            SettingsService.Current.Snippets = _items
                .Select(x => new SnippetSetting
                {
                    Shortcut = x.Shortcut,
                    Text = x.Text,
                    CursorOffset = x.CursorOffset,
                    IsEnabled = x.IsEnabled
                })
                .ToList();

            SettingsService.Save();
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var window = new SnippetEditWindow();

            if (window.ShowDialog() != true)
                return;

            // The check runs after the dialog closes, so entering "SEL" when "sel" already exists
            // discards everything that was typed.
            if (_items.Any(x =>
                string.Equals(
                    x.Shortcut,
                    window.Shortcut,
                    System.StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(
                    "This shortcut already exists.",
                    "selreLor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // New snippets start with CursorOffset 0 because the dialog has no field for it.
            _items.Add(new SnippetSetting
            {
                Shortcut = window.Shortcut,
                Text = window.SnippetText,
                IsEnabled = window.IsEnabled,
                CursorOffset = 0
            });

            gridSnippets.Items.Refresh();
        }

        private void EditSelectedSnippet()
        {
            var selected =
                gridSnippets.SelectedItem as SnippetSetting;

            if (selected == null)
                return;

            var window = new SnippetEditWindow();
            window.LoadSnippet(selected);

            if (window.ShowDialog() != true)
                return;

            // The selected entry itself is excluded from the check, so saving an edit with its
            // shortcut unchanged passes.
            if (_items.Any(x =>
                !ReferenceEquals(x, selected) &&
                string.Equals(
                    x.Shortcut,
                    window.Shortcut,
                    System.StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(
                    "This shortcut already exists.",
                    "selreLor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // CursorOffset keeps its earlier value.
            selected.Shortcut = window.Shortcut;
            selected.Text = window.SnippetText;
            selected.IsEnabled = window.IsEnabled;

            gridSnippets.Items.Refresh();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            EditSelectedSnippet();
        }

        private void gridSnippets_MouseDoubleClick(
            object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            EditSelectedSnippet();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            var selected =
                gridSnippets.SelectedItem as SnippetSetting;

            if (selected == null)
                return;

            var answer = MessageBox.Show(
                "Delete snippet '" + selected.Shortcut + "'?",
                "selreLor",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (answer != MessageBoxResult.Yes)
                return;

            // Removes the snippet only from the working copy; the stored settings change on the
            // next SaveSettings.
            _items.Remove(selected);
            gridSnippets.Items.Refresh();
        }
    }
}
