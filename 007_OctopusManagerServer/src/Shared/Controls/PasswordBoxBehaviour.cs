/*
 * Makes PasswordBox.Password bindable through an attached Password property. Setting Attach to
 * true subscribes to the box's PasswordChanged event. Each edit in the box is copied into the
 * attached property while a private UpdatingPassword flag is set. When the attached property
 * changes from outside, its value is written into the box, unless that flag shows the change came
 * from the box itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace Octopus.Manager.Server.Shared.Controls
{
    public class PasswordBoxBehaviour
    {
        /// <summary>
        /// Defaults to an empty string, so a box that was never set reads back "" and not null.
        /// </summary>
        public static readonly DependencyProperty Password =
            DependencyProperty.RegisterAttached(
                "Password",
                typeof(string),
                typeof(PasswordBoxBehaviour),
                new PropertyMetadata(string.Empty, OnPasswordChanged));


        public static readonly DependencyProperty Attach =
            DependencyProperty.RegisterAttached(
                "Attach",
                typeof(bool),
                typeof(PasswordBoxBehaviour),
                new PropertyMetadata(false,
                    OnAttachChanged));

        /// <summary>
        /// Set only while HandlePasswordChanged is copying a value into the attached property. It
        /// tells OnPasswordChanged not to write that same value back into the box.
        /// </summary>
        private static readonly DependencyProperty UpdatingPassword =

            DependencyProperty.RegisterAttached(
                "UpdatingPassword",
                typeof(bool),
                typeof(PasswordBoxBehaviour),
                new PropertyMetadata(false));

        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = d as PasswordBox;
            // The value is pushed into the box only when Attach is true on this object.
            if (d == null || !GetAttach(d))
                return;

            if (passwordBox == null)
                return;

            //temporarily remove event handler
            passwordBox.PasswordChanged -= HandlePasswordChanged;

            var newPassword = (string)e.NewValue;

            // When the change came from the box itself, the box already holds this text, so it is
            // not written again.
            if (!GetUpdatingPassword(passwordBox))
            {
                passwordBox.Password = newPassword;
            }

            passwordBox.PasswordChanged += HandlePasswordChanged;
        }

        private static void OnAttachChanged(
            DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = dp as PasswordBox;

            if (passwordBox == null)
                return;

            var oldAttach = (bool)e.OldValue;
            var newAttach = (bool)e.NewValue;

            // The callback runs only when the value really changes, so false to true subscribes
            // and true to false unsubscribes.
            if (oldAttach)
            {
                passwordBox.PasswordChanged -= HandlePasswordChanged;
            }

            if (newAttach)
            {
                passwordBox.PasswordChanged += HandlePasswordChanged;
            }

        }

        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;

            SetUpdatingPassword(passwordBox, true);
            if (passwordBox != null)
            {
                // This raises OnPasswordChanged while the flag is still true, so the box is not
                // rewritten.
                SetPassword(passwordBox, passwordBox.Password);
                SetUpdatingPassword(passwordBox, false);
            }
        }

        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(Attach, value);
        }
        public static bool GetAttach(DependencyObject dp)
        {
            return (bool)dp.GetValue(Attach);
        }

        public static string GetPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(Password);
        }

        public static void SetPassword(DependencyObject dp, string value)
        {
            dp.SetValue(Password, value);
        }

        private static bool GetUpdatingPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(UpdatingPassword);
        }

        private static void SetUpdatingPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(UpdatingPassword, value);
        }
    }
}
