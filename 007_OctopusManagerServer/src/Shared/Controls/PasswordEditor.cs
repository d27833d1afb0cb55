using System.Windows;
using System.Windows.Controls;

namespace Octopus.Manager.Server.Shared.Controls
{
    /// <summary>
    /// A password box whose Password can be bound (two-way by default).
    /// </summary>
    public class PasswordEditor : UserControl
    {
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register("Password", typeof(string), typeof(PasswordEditor),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        readonly PasswordBox passwordBox = new PasswordBox();
        bool updating;

        public PasswordEditor()
        {
            Content = passwordBox;
            passwordBox.PasswordChanged += (s, e) =>
            {
                if (updating) return;
                updating = true;
                Password = passwordBox.Password;
                updating = false;
            };
        }

        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (PasswordEditor)d;
            if (editor.updating) return;
            editor.updating = true;
            editor.passwordBox.Password = (string)e.NewValue ?? string.Empty;
            editor.updating = false;
        }
    }
}
