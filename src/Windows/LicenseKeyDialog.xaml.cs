/*
 * Lets the user enter a license key, prefilled from the manager's current license, and activate it
 * through the licensing manager. Activation shows the manager's message and closes the dialog with
 * DialogResult true on success. Cancel closes it with false.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using WhatBeeped.Licensing;

namespace WhatBeeped.Windows
{
    public partial class LicenseKeyDialog : Window
    {
        private readonly LemonSqueezyManager _licensingManager;

        public LicenseKeyDialog(LemonSqueezyManager licensingManager)
        {
            InitializeComponent();
            _licensingManager = licensingManager;
            TxtLicenseKey.Text = _licensingManager.CurrentLicense.LicenseKey;
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Trimming keeps pasted surrounding whitespace out of the key, and a blank entry stops
            // here without any request.
            string key = TxtLicenseKey.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                TxtStatus.Text = "Please enter your Lemon Squeezy license key.";
                return;
            }

            // Disabling the button while the await is pending stops repeated clicks from sending
            // overlapping activation requests. It is re-enabled whatever the outcome.
            BtnActivate.IsEnabled = false;
            TxtStatus.Text = "Contacting Lemon Squeezy server...";

            var (success, message) = await _licensingManager.ActivateLicenseAsync(key);

            TxtStatus.Text = message;
            BtnActivate.IsEnabled = true;

            if (success)
            {
                System.Windows.MessageBox.Show(message, "What Beeped? — Unlocked!", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser on modern
                // .NET, where it defaults to false.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
                // Only reached when the launch succeeds.
                e.Handled = true;
            }
            catch
            {
                // Ignored
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
