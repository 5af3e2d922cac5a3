/*
 * Picks one of two '|'-separated parameter values by whether the bound value is a boxed true, and
 * converts that text to the target type with invariant culture.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MPUpdater.Infrastructure
{
	public class CondValueConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			bool conditionValue = object.Equals(true, value);
			string[] words = ((string)parameter).Split('|');
			// Index 0 is used for true and 1 otherwise, so "200|0" gives 200 for true and 0 for
			// false or null.
			string valueFromParam = words[conditionValue ? 0 : 1];
			object result;
			if (targetType == typeof(GridLength))
			{
				// A GridLength target is built as a pixel width from the integer text.
				int width = (int)System.Convert.ChangeType(valueFromParam, typeof(int), CultureInfo.InvariantCulture);
				result = new GridLength(width, GridUnitType.Pixel);
			}
			else
			{
				result = System.Convert.ChangeType(valueFromParam, targetType, CultureInfo.InvariantCulture);
			}
			return result;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
