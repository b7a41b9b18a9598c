/*
 * A window whose button opens a fixed renewal web page in the default browser and then closes the
 * window. A failed launch is logged and reported in a message box before the window closes.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using QuaroDor._01_Classes;

namespace QuaroDor._02_Views
{
    #region Expire Window Class
    public partial class W060200Expire : Window
    {
        public W060200Expire()
        {
            // Loads the window's markup and must run before any of its controls are used.
            InitializeComponent();
        }

        private void Button01_OnClick(object? sender, RoutedEventArgs args)
        {
            string url = "https://renewals.example/product/mimenex/";
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler
                // instead of treating it as a program to run.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Error opening URL", ex);
                MessageBoxHelper.Show("Error opening website. Please contact Admin.", false);
            }
            // Runs whether or not the launch succeeded.
            Close();
        }
    }
    #endregion
}
