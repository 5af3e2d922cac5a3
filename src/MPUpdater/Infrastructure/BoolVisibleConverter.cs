/*
 * Maps a bound value to WPF visibility: only a boxed true makes the element Visible, and false,
 * null or any other value collapses it. The parameter string "invert" swaps the two outcomes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MPUpdater.Infrastructure
{
	[ValueConversion(typeof(bool), typeof(Visibility))]
	public class BoolVisibleConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			bool val = object.Equals(value, true);
			if (object.Equals("invert", parameter))
			{
				val = !val;
			}
			return val ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
