/*
 * Persists and restores the main window's placement through the MainWindowSettingKey settings.
 * One-way-to-source bindings push every later change of position, size and state into the setting
 * properties, which live as long as the given lifetime. The stored values are then applied to the
 * window. Any exception during this falls back to the key's default placement.
 */
using System;
using System.Windows;
using System.Windows.Data;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Common.Util;
using JetBrains.dotMemory.BL.Settings;
using JetBrains.Util;

namespace JetBrains.dotMemory.MainWindowSettings {
	[UsedImplicitly]
	internal class MainWindowStateTracker {
		public MainWindowStateTracker([NotNull] IWpfMainWindow wpfWindow, [NotNull] IApplicationSettings settings, [NotNull] DataFlow.Lifetime lifetime) {
			if (wpfWindow == null) {
				throw new ArgumentNullException("wpfWindow");
			}
			if (settings == null) {
				throw new ArgumentNullException("settings");
			}
			if (lifetime == null) {
				throw new ArgumentNullException("lifetime");
			}
			var wpfEventedWindow = wpfWindow.Window.Value;
			// Manual startup location is needed for the Left and Top values applied below to take
			// effect.
			wpfEventedWindow.WindowStartupLocation = WindowStartupLocation.Manual;
			try {
				var key = settings.GetKey<MainWindowSettingKey>();
				var transportKey = key.GetEntry();
				var propertyPattern = new PropertyPath(Utils.GetPropertyName<double>(_ => _.Value));
				wpfEventedWindow.SetBinding(Window.LeftProperty, new Binding {Source = key.GetProperty<double>(_ => _.Left, lifetime), Path = propertyPattern, Mode = BindingMode.OneWayToSource});
				wpfEventedWindow.SetBinding(Window.TopProperty, new Binding {Source = key.GetProperty<double>(_ => _.Top, lifetime), Path = propertyPattern, Mode = BindingMode.OneWayToSource});
				wpfEventedWindow.SetBinding(FrameworkElement.WidthProperty, new Binding {Source = key.GetProperty<double>(_ => _.Width, lifetime), Path = propertyPattern, Mode = BindingMode.OneWayToSource});
				wpfEventedWindow.SetBinding(FrameworkElement.HeightProperty, new Binding {Source = key.GetProperty<double>(_ => _.Height, lifetime), Path = propertyPattern, Mode = BindingMode.OneWayToSource});
				// The converter keeps Minimized out of the stored state, so the window is never
				// restored minimized.
				wpfEventedWindow.SetBinding(Window.WindowStateProperty, new Binding {Source = key.GetProperty<WindowState>(_ => _.WindowState, lifetime), Path = propertyPattern, Mode = BindingMode.OneWayToSource, Converter = new BlockMinimizedStateConverter()});
				// Applied after the bindings are set, so the restored values are also written back
				// to the settings.
				wpfEventedWindow.WindowState = transportKey.WindowState;
				wpfEventedWindow.Left = transportKey.Left;
				wpfEventedWindow.Top = transportKey.Top;
				wpfEventedWindow.Width = transportKey.Width;
				wpfEventedWindow.Height = transportKey.Height;
			}
			catch (Exception) {
				wpfEventedWindow.WindowState = WindowState.Maximized;
				wpfEventedWindow.Left = 0;
				wpfEventedWindow.Top = 0;
				wpfEventedWindow.Width = 1024;
				wpfEventedWindow.Height = 768;
			}
		}
	}
}
