/*
 * Binds an enum value to a boolean, as with one radio button per member. Convert reports whether
 * the bound value equals the member named by the converter parameter, and ConvertBack turns a
 * checked state back into that member.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Thorlabs.TELDEVIA.Core
{
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(parameter is string enumValue))
            {
                return DependencyProperty.UnsetValue;
            }
            Verify.IsNotNull(value,@"value");

            // Values not defined in the enum, such as combined flags or out-of-range numbers,
            // yield UnsetValue rather than false.
            if(!Enum.IsDefined(value.GetType(),value))
            {
                return DependencyProperty.UnsetValue;
            }
            // A parameter name that is not a member of the enum makes Enum.Parse throw.
            return Enum.Parse(value.GetType(), enumValue).Equals(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter is string enumValue)
            {
                // Checking selects the parameter's member; unchecking leaves the bound value as
                // it is.
                return true.Equals(value) ? Enum.Parse(targetType, enumValue) : Binding.DoNothing;
            }

            return DependencyProperty.UnsetValue;
        }
    }
}
