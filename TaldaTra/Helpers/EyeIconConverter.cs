/*
 * One-way binding converter that turns a password-visible flag into an eye icon path: true gives
 * the open eye, while false or any non-bool value gives the closed eye; converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TaldaTra.Helpers
{
    public class EyeIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isPasswordVisible)
            {
                return isPasswordVisible ? "/Resources/eye_open.png" : "/Resources/eye_closed.png";
            }
            else
            {
                return "/Resources/eye_closed.png";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
