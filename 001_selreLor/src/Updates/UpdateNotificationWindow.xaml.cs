/*
 * A small WPF window, owned by the IDE main window, that announces a new version. It keeps itself
 * 20 pixels from the owner's bottom-right corner and follows the owner's moves and resizes. It
 * hides while the owner is minimized and reappears on restore. Closing it removes its handlers
 * from the owner's events. "Later" just closes it; "View update" closes it and opens UpdateWindow
 * as a modal dialog with the release already found.
 */
using System;
using System.Windows;

namespace selreLor.Updates
{
    public partial class UpdateNotificationWindow : Window
    {
        private readonly UpdateInfo _updateInfo;
        private readonly Window _ownerWindow;

        internal UpdateNotificationWindow(
            UpdateInfo updateInfo,
            Window ownerWindow)
        {
            this.InitializeComponent();
            // Both arguments are checked after InitializeComponent, so VersionText exists when it
            // is filled.
            this._updateInfo = updateInfo
                ?? throw new ArgumentNullException(nameof(updateInfo));
            this._ownerWindow = ownerWindow
                ?? throw new ArgumentNullException(nameof(ownerWindow));

            this.Owner = this._ownerWindow;
            this.VersionText.Text =
                "Version " + this._updateInfo.Version + " is ready.";

            this.Loaded += this.Notification_Loaded;
            // The owner's events hold references to this window until Notification_Closed removes
            // them.
            this._ownerWindow.LocationChanged += this.OwnerWindow_Changed;
            this._ownerWindow.SizeChanged += this.OwnerWindow_Changed;
            this._ownerWindow.StateChanged += this.OwnerWindow_StateChanged;
            this.Closed += this.Notification_Closed;
        }

        private void Notification_Loaded(object sender, RoutedEventArgs e)
        {
            this.UpdatePosition();
        }

        private void OwnerWindow_Changed(object sender, EventArgs e)
        {
            this.UpdatePosition();
        }

        private void OwnerWindow_StateChanged(object sender, EventArgs e)
        {
            if (this._ownerWindow.WindowState == WindowState.Minimized)
            {
                this.Hide();
                return;
            }

            // Show also runs on changes between normal and maximized, where the window is already
            // visible.
            this.Show();
            this.UpdatePosition();
        }

        private void UpdatePosition()
        {
            if (this._ownerWindow.WindowState == WindowState.Minimized)
                return;

            // Example: owner Left 100, ActualWidth 1200, and this Width 300 give 100 + 1200 − 300
            // − 20 = 980; top is computed the same way from the heights.
            double left = this._ownerWindow.Left
                + this._ownerWindow.ActualWidth
                - this.Width
                - 20;

            double top = this._ownerWindow.Top
                + this._ownerWindow.ActualHeight
                - this.Height
                - 20;

            this.Left = left;
            this.Top = top;
        }

        private void LaterButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            this.Close();
        }

        private void ViewUpdateButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Closing first removes the notification and its owner subscriptions before the modal
            // dialog blocks this handler.
            this.Close();

            var updateWindow = new UpdateWindow
            {
                Owner = this._ownerWindow
            };

            // The background check already found the release, so show it directly without checking again.
            updateWindow.ShowUpdateResult(this._updateInfo);

            updateWindow.ShowDialog();
        }

        private void Notification_Closed(object sender, EventArgs e)
        {
            this._ownerWindow.LocationChanged -= this.OwnerWindow_Changed;
            this._ownerWindow.SizeChanged -= this.OwnerWindow_Changed;
            this._ownerWindow.StateChanged -= this.OwnerWindow_StateChanged;
        }
    }
}
