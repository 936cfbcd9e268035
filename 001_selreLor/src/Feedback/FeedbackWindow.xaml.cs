/*
 * Code-behind for the feedback dialog. It validates the input, builds a `FeedbackRequest` from the
 * form and `FeedbackDiagnosticsProvider`, and sends it through `FeedbackService`. The dialog
 * closes with DialogResult true only after a successful send. On failure it stays open so the user
 * can retry.
 */
using System;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;

namespace selreLor.Feedback
{
    public partial class FeedbackWindow : Window
    {
        public FeedbackWindow()
        {
            InitializeComponent();
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimming first means a message made only of spaces is rejected just like an empty
            // one.
            var message = MessageTextBox.Text?.Trim();

            if (string.IsNullOrWhiteSpace(message))
            {
                MessageBox.Show(this,"Please enter a description.","selreLor",MessageBoxButton.OK,MessageBoxImage.Warning);

                MessageTextBox.Focus();
                return;
            }

            var email = EmailTextBox.Text?.Trim();

            // Email is optional; it is validated only when something was typed.
            if (!string.IsNullOrWhiteSpace(email) && !IsValidEmail(email))
            {
                MessageBox.Show(this,"Please enter a valid email address.","selreLor",MessageBoxButton.OK,MessageBoxImage.Warning);

                EmailTextBox.Focus();
                EmailTextBox.SelectAll();
                return;
            }

            // An indeterminate (null) checkbox state counts as unchecked.
            var includeDiagnostics = IncludeDiagnosticsCheckBox.IsChecked.GetValueOrDefault();

            var request = new FeedbackRequest
            {
                Type = GetSelectedFeedbackType(),
                Message = message,
                Email = email,

                AppVersion = FeedbackDiagnosticsProvider.GetAppVersion(),
                SsmsVersion = FeedbackDiagnosticsProvider.GetSsmsVersion(),
                WindowsVersion = FeedbackDiagnosticsProvider.GetWindowsVersion(),

                IncludeDiagnostics = includeDiagnostics,

                DiagnosticInfo = includeDiagnostics
                    ? FeedbackDiagnosticsProvider.GetDiagnosticInfo()
                    : null
            };

            try
            {
                // Disabling the button prevents a second click from starting a parallel send while
                // this one is awaited.
                SendButton.IsEnabled = false;

                await FeedbackService.SendAsync(request);

                MessageBox.Show(this,"Thank you! Your feedback has been sent successfully.","selreLor",MessageBoxButton.OK,MessageBoxImage.Information);

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,"Feedback could not be sent.\n\n" + ex.Message,"selreLor",MessageBoxButton.OK,MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success too, just before the window is gone, and after any failure so
                // the user can try again.
                SendButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Bug is the fallback whenever neither of the other two radio buttons is checked.
        /// </summary>
        private FeedbackType GetSelectedFeedbackType()
        {
            if (FeatureRequestRadioButton.IsChecked.GetValueOrDefault())
            {
                return FeedbackType.FeatureRequest;
            }

            if (OtherRadioButton.IsChecked.GetValueOrDefault())
            {
                return FeedbackType.Other;
            }

            return FeedbackType.Bug;
        }

        private static bool IsValidEmail(string email)
        {
            try
            {
                var address = new MailAddress(email);
                return string.Equals(address.Address, email, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
