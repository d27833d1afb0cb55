using System;
using System.Windows;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;

namespace Octopus.Manager.Server.Shared.Dialogs
{
    /// <summary>
    /// Tells the user about an error: its message, and the full details when asked for.
    /// </summary>
    public static class ErrorDialog
    {
        public static void ShowDialog(Exception error)
        {
            ShowDialog("Error", error, true);
        }

        public static void ShowDialog(string title, Exception error, bool showDetails)
        {
            var text = showDetails ? error.PrettyPrint() : error.Message;
            var owner = Application.Current?.MainWindow;
            if (owner != null && owner.IsVisible)
                MessageBox.Show(owner, text, title, MessageBoxButton.OK, MessageBoxImage.Error);
            else
                MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
