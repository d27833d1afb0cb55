using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Octopus.Manager.Server.Shared.Controls
{
    /// <summary>
    /// A line of red text under a field, shown only while HasError is set.
    /// </summary>
    public class ErrorMessage : TextBlock
    {
        bool hasError;

        public ErrorMessage()
        {
            Foreground = Brushes.DarkRed;
            TextWrapping = TextWrapping.Wrap;
            Visibility = Visibility.Collapsed;
        }

        public bool HasError
        {
            get => hasError;
            set
            {
                hasError = value;
                Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public string Error
        {
            get => Text;
            set => Text = value ?? string.Empty;
        }
    }
}
