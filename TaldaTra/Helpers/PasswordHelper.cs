/*
 * Attached properties that let a PasswordBox's Password, which is not a dependency property, take
 * part in data binding. Setting BindPassword to true subscribes to PasswordChanged, so typing
 * copies the text into BoundPassword. Changing BoundPassword from a binding writes the new value
 * into the box. The two directions share a static flag so that a change coming from the box is not
 * written back into it.
 */
using System.Windows;
using System.Windows.Controls;

namespace TaldaTra.Helpers
{
    public static class PasswordHelper
    {
        public static readonly DependencyProperty BoundPassword =
            DependencyProperty.RegisterAttached(
                "BoundPassword",
                typeof(string),
                typeof(PasswordHelper),
                new PropertyMetadata(string.Empty, OnBoundPasswordChanged));

        public static readonly DependencyProperty BindPassword =
            DependencyProperty.RegisterAttached(
                "BindPassword",
                typeof(bool),
                typeof(PasswordHelper),
                new PropertyMetadata(false, OnBindPasswordChanged));

        public static string GetBoundPassword(DependencyObject obj)
        {
            return (string)obj.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject obj, string value)
        {
            obj.SetValue(BoundPassword, value);
        }

        public static bool GetBindPassword(DependencyObject obj)
        {
            return (bool)obj.GetValue(BindPassword);
        }

        public static void SetBindPassword(DependencyObject obj, bool value)
        {
            obj.SetValue(BindPassword, value);
        }

        /// <summary>
        /// The flag is static and so shared by every PasswordBox; it is true only during the
        /// synchronous SetBoundPassword call in PasswordChanged.
        /// </summary>
        private static bool _isUpdating = false;

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PasswordBox passwordBox)
                return;

            // Detaching first keeps the Password assignment from raising PasswordChanged back into
            // BoundPassword, and removing before adding leaves at most one subscription from this
            // path.
            passwordBox.PasswordChanged -= PasswordChanged;

            if (!_isUpdating)
            {
                passwordBox.Password = (string)e.NewValue;
            }

            passwordBox.PasswordChanged += PasswordChanged;
        }

        private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            if (dp is not PasswordBox passwordBox)
                return;

            bool wasBound = (bool)e.OldValue;
            bool needToBind = (bool)e.NewValue;

            // The old and new values decide the subscription: a change from true to false unhooks
            // the handler and a change from false to true hooks it.
            if (wasBound)
            {
                passwordBox.PasswordChanged -= PasswordChanged;
            }

            if (needToBind)
            {
                passwordBox.PasswordChanged += PasswordChanged;
            }
        }

        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not PasswordBox passwordBox)
                return;

            _isUpdating = true;
            SetBoundPassword(passwordBox, passwordBox.Password);
            _isUpdating = false;
        }
    }
}
