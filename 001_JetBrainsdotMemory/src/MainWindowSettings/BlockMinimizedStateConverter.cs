/*
 * A window-state converter that remembers the last non-minimized state. ConvertBack replaces
 * Minimized with that state, so a minimized window is never written to the source. Convert always
 * returns the remembered state, which starts as Normal.
 */
using System;
using System.Globalization;
using System.Windows;
using JetBrains.Common.UI.WPF.Converters;

namespace JetBrains.dotMemory.MainWindowSettings {
	public class BlockMinimizedStateConverter : ValueConverter {
		private WindowState myLastValidValue;

		protected override object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			return myLastValidValue;
		}

		protected override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			var newValue = (WindowState) value;
			if (newValue == WindowState.Minimized) {
				return myLastValidValue;
			}
			myLastValidValue = newValue;
			return myLastValidValue;
		}
	}
}
