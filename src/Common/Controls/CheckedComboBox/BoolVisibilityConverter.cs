/*
 * Converts a bool to one of two configurable Visibility values, Visible and Collapsed by default,
 * and converts those two values back to bool.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SmartSearch.Plugin.Common.Controls.CheckedComboBox
{
    [ValueConversion(typeof(Boolean), typeof(Visibility))]
    public class BoolVisibilityConverter : IValueConverter
    {
        public Visibility TrueValue { get; set; }

        public Visibility FalseValue { get; set; }

        public BoolVisibilityConverter()
        {
            TrueValue = Visibility.Visible;
            FalseValue = Visibility.Collapsed;
        }


        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool))
            {
                // Any input that is not a bool, including null, yields null rather than a
                // Visibility.
                return null;
            }
            return (bool)value ? TrueValue : FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (Equals(value, TrueValue))
            {
                return true;
            }
            if (Equals(value, FalseValue))
            {
                return false;
            }

            // A value that matches neither configured Visibility converts back to null. With the
            // defaults, Hidden is one such value.
            return null;
        }

    }
}
