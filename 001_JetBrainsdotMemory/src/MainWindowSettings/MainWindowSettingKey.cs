/*
 * Settings key for the main window's placement. Its defaults open the window maximized at 0,0 with
 * a 1024 by 768 size, the same values used as a fallback when loading fails.
 */
using System.Reflection;
using System.Windows;
using JetBrains.Application.Settings;

namespace JetBrains.dotMemory.MainWindowSettings {
	[SettingsKey(typeof(Missing), "MainWindow")]
	public class MainWindowSettingKey {
		[SettingsEntry(WindowState.Maximized, "WindowState")]
		public WindowState WindowState;

		[SettingsEntry(0, "Left")]
		public double Left;

		[SettingsEntry(0, "Top")]
		public double Top;

		[SettingsEntry(1024, "Width")]
		public double Width;

		[SettingsEntry(768, "Height")]
		public double Height;
	}
}
