/*
 * One-way WPF converter that turns an UpdateRequiredEnum into button text: LoginRequired gives
 * "Check for Updates", Error gives "View Errors" and any other value gives "Update". Non-enum
 * values pass through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView
{
    public class UpdateRequiredConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is UpdateRequiredEnum)
            {
                switch (value)
                {
                    case UpdateRequiredEnum.LoginRequired:
                        return "Check for Updates";
                    case UpdateRequiredEnum.Error:
                        return "View Errors";
                    default:
                        return "Update";
                }
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion is one-way only, so a TwoWay binding would throw here.
            throw new NotSupportedException();
        }
    }
}
