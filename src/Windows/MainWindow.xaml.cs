using System;
using System.Windows;
using System.Windows.Controls;
using WhatBeeped.Diagnostics;
using WhatBeeped.Licensing;

namespace WhatBeeped.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The preference values in the order of the Crash Reporting choices.
        /// </summary>
        private static readonly string[] CrashPreferences = { "ask", "always", "never" };

        private readonly LemonSqueezyManager _licensingManager = new LemonSqueezyManager();

        public MainWindow()
        {
            InitializeComponent();
            CmbCrashReporting.SelectedIndex = Array.IndexOf(CrashPreferences, CrashReporter.Preference);
        }

        private void BtnLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            new LicenseKeyDialog(_licensingManager) { Owner = this }.ShowDialog();
        }

        private void CmbCrashReporting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Showing the stored value while the window is built is not a change, and writing it
            // back would send or discard the queue a second time.
            if (!IsLoaded) return;
            CrashReporter.Preference = CrashPreferences[CmbCrashReporting.SelectedIndex];
        }
    }
}
