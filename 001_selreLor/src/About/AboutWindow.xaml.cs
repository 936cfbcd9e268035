/*
 * Fills the About dialog's version and publisher labels from the running assembly's metadata, and
 * uses fixed fallback text when either value is absent or blank.
 */
using System;
using System.Reflection;
using System.Windows;

namespace selreLor.About
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // Must run first, because it creates the VersionText and PublisherText elements that
            // are assigned below.
            InitializeComponent();

            var assembly = typeof(AboutWindow).Assembly;

            var version = assembly
                .GetName()
                .Version;

            VersionText.Text =
                version != null
                    ? $"Version {version.Major}.{version.Minor}.{version.Build}"
                    : "Version unavailable";

            var companyAttribute =
                assembly.GetCustomAttribute<AssemblyCompanyAttribute>();

            PublisherText.Text =
                !string.IsNullOrWhiteSpace(companyAttribute?.Company)
                    ? companyAttribute.Company
                    : "selreLor";
        }

        private void CloseButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
