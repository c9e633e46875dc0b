/*
 * Turns a slider position into a bar height by linear interpolation over four bound values, in the
 * order value, minimum, maximum, total height. ConvertBack is not supported, so the binding is
 * one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ObdaRel
{
    public class SliderValueToHeightConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Fewer than four bound values gives zero height.
            if (values.Length < 4)
                return 0d;

            double currentValue = (double)values[0];
            double minimum = (double)values[1];
            double maximum = (double)values[2];
            double totalHeight = (double)values[3];

            // Equal bounds would divide by zero. For example, value 25, minimum 0, maximum 100 and
            // height 200 give 50.
            if (maximum == minimum) return 0d;

            // Calculate the height of the progress bar based on the slider value
            return (currentValue - minimum) / (maximum - minimum) * totalHeight;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
