/*
 * Builds the main window's status bar when the component is created. Indicator views are kept in
 * sync with the status bar's indicator list for the given lifetime. The status bar is then marked
 * visible, and a StatusBarControl bound to it and to the live views is placed in the main window.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Interop.NativeHook;
using JetBrains.DataFlow;
using JetBrains.dotMemory.GUI;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.StatusBar;
using JetBrains.UI.Theming;
using JetBrains.dotMemory.Model.Interface;

namespace JetBrains.dotMemory {
	
	[ShellComponent(JetBrains.Application.Components.ProgramConfigurations.STANDALONE_DOTMEMORY)]
	public class StatusBarBuilder {
		public StatusBarBuilder([NotNull] Lifetime lifetime, [NotNull] IStatusBar statusBar, [NotNull] IWpfMainWindow mainWindow,
			[NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext,
			[NotNull] JetPopupMenus jetPopupMenus,
			[NotNull] IWindowsHookManager windowsMessageHookManager,
			[NotNull] ITheming thememan) {

			if (statusBar == null) {
				throw new ArgumentNullException("statusBar");
			}
			if (mainWindow == null) {
				throw new ArgumentNullException("mainWindow");
			}
			// The list lasts as long as the lifetime. The conversion call below fills and updates
			// it, so the control sees indicator changes.
			var indicatorViews = new ListEvents<AvalonStatusBarShim.IndicatorView>(lifetime, "ASBS.IndicatorViews");
			AvalonStatusBarShim.ConvertIndicatorsIntoViewsLive(lifetime, statusBar.Indicators, indicatorViews, mainWindowPopupWindowContext, jetPopupMenus, windowsMessageHookManager, thememan);
			statusBar.IsVisible.Value = true;
			mainWindow.SetStatusBar(new StatusBarControl {DataContext = new StatusBarData(statusBar, indicatorViews)});
		}
	}
}
