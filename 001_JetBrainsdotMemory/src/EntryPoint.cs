/*
 * Bootstraps the standalone application shell. The EntryPoint component checks its services,
 * registers data rules for the main window and the component container, and builds a global scope
 * factory tied to a child lifetime. The window title, action bindings and placement tracking are
 * set up at once. Creating the main view model is queued on the shell locks and runs later: that
 * step wires window closing to the view model, then either opens a workspace file or starts
 * profiling from the command line. FlashMainWindow reads the window back from the data context,
 * and Log forwards to the static logger.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Xml;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.Env;
using JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Threading.WpfEventLoop;
using JetBrains.Application.Updates;
using JetBrains.Application.Updates.WpfPlatform;
using JetBrains.Application.UpdatesSupport;
using JetBrains.Application.UpdatesSupport.EAPFeeds;
using JetBrains.Application.UpdatesSupport.EAPFeeds.WPF;
using JetBrains.Application.UpdatesSupport.Generic;
using JetBrains.Application.UpdatesSupport.UI;
using JetBrains.Application.Util;
using JetBrains.Common.ActivityTracking.GA;
using JetBrains.Common.Eap.BL;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Actions;
using JetBrains.Common.Util.Localization;
using JetBrains.DataFlow;
using JetBrains.dotMemory.BL;
using JetBrains.dotMemory.BL.Configuration;
using JetBrains.dotMemory.BL.Labs;
using JetBrains.dotMemory.BL.Settings;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.dotMemory.DependencyInjection;
using JetBrains.dotMemory.Filtering;
using JetBrains.dotMemory.GUI;
using JetBrains.dotMemory.GUI.ViewTemplates;
using JetBrains.dotMemory.MainWindowSettings;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.dotMemory.Model.Presentable;
using JetBrains.dotMemory.Presentation;
using JetBrains.dotMemory.Presentation.Interface.MainView;
using JetBrains.dotMemory.Presentation.MainView;
using JetBrains.dotMemory.Presentation.Mvvm;
using JetBrains.Platform.dotMemory.Shell;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Host.Configuration;
using JetBrains.Profiler.Host.Configuration.Receiving;
using JetBrains.dotMemory.Presentation.Settings;
using JetBrains.Profiler.Shell.Components.Modeling.Receiving;
using JetBrains.Threading;
using JetBrains.UI.Controls;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.Root;
using JetBrains.UI.StatusBar;
using JetBrains.UI.Theming;
using JetBrains.UI.WindowManagement.Settings;
using JetBrains.UI.WindowsExtensions;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory {
	[ShellComponent(JetBrains.Application.Components.ProgramConfigurations.STANDALONE_DOTMEMORY)]
	public class EntryPoint {
		/// <summary>
		/// Passed to the global scope factory as its account identifier.
		/// </summary>
		private const string GoogleAnalyticsAccount = "UA-00000000-0";

		private readonly JetBrains.Profiler.Host.IHostManager myHostManager;

		/// <summary>
		/// Child of the constructor's lifetime. It is terminated when a window close is allowed,
		/// which ends the lifetime given to the global scope factory before the parent lifetime
		/// ends.
		/// </summary>
		private readonly LifetimeDefinition myGlobalLTD;

		public EntryPoint([NotNull] IWpfMainWindow mainWindow, [NotNull] DataContexts contexts, [NotNull] IComponentContainer platformComponentContainer, [NotNull] ICommandLine commandLine, ProductConfigurations conf, [NotNull] IShellLocks shellLocks, [NotNull] IActionRunner actionRunner, [NotNull] IApplicationDescriptor applicationDescriptor, [NotNull] JetBrains.Profiler.Host.IHostManager hostManager, [NotNull] IActionBarManager actionBarManager, [NotNull] Lifetime lifetime) {
			if (lifetime == null) {
				throw new ArgumentNullException("lifetime");
			}
			if (mainWindow == null) {
				throw new ArgumentNullException("mainWindow");
			}
			if (contexts == null) {
				throw new ArgumentNullException("contexts");
			}
			if (platformComponentContainer == null) {
				throw new ArgumentNullException("platformComponentContainer");
			}
			if (commandLine == null) {
				throw new ArgumentNullException("commandLine");
			}
			if (shellLocks == null) {
				throw new ArgumentNullException("shellLocks");
			}
			if (actionRunner == null) {
				throw new ArgumentNullException("actionRunner");
			}
			if (applicationDescriptor == null) {
				throw new ArgumentNullException("applicationDescriptor");
			}
			if (hostManager == null) {
				throw new ArgumentNullException("hostManager");
			}
			if (actionBarManager == null) {
				throw new ArgumentNullException("actionBarManager");
			}
			myHostManager = hostManager;
			// Internal mode must be set before the InternalMode.On check below. It takes the
			// product configuration flag and whether the dev key appears on the command line.
			InternalMode.Setup(conf.IsInternalMode(), commandLine.IsKeyDefined("dev", false));
			GUIStatic.Initialize(mainWindow.Window.Value, mainWindow.Handle);
			if (InternalMode.On) {
				PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
				PresentationTraceSources.DataBindingSource.Listeners.Add(new DataBindingTraceListner());
			}
			// Both rules last as long as the constructor's lifetime. FlashMainWindow.Execute reads
			// the window rule back through its WpfMainWindow constant.
			contexts.RegisterDataRule(lifetime, new WpfMainWindowDataRule(mainWindow));
			contexts.RegisterDataRule(lifetime, new DataRule<ComponentContainerForFactoring>("ComponentContaner", DataConstants.ComponentContainerForFactoring, new ComponentContainerForFactoring(platformComponentContainer)));
			// Created before the factory, so every object the factory builds shares this lifetime
			// and is torn down by the window's Closing handler.
			myGlobalLTD = AdvancedLifetimes.CreateSubLifetimeDefinition(lifetime, "GlobalLTD");
			var globalScopeFactory = new GlobalScopeFactory(platformComponentContainer, applicationDescriptor, GoogleAnalyticsAccount, myGlobalLTD.Lifetime);
			SetupMainWindow(mainWindow, globalScopeFactory.Create<IMainWindowTitle>(), actionRunner, lifetime, globalScopeFactory);
			// Creating the main view model is deferred to a queued action, so the constructor
			// returns before the presenter setup and activates the window first.
			shellLocks.Queue(lifetime, "Postponed initialization", () => InjectMainPresenter(mainWindow, commandLine, actionBarManager, globalScopeFactory));
			mainWindow.Window.Value.Activate();
		}

		/// <summary>
		/// Keeps the title in sync: each new title value rebuilds it from the captured title, the
		/// current value and the build info. For example, original "X", value " - a" and a public
		/// build give "X - a".
		/// </summary>
		private static void SetupMainWindow(IWpfMainWindow mainWindow, IMainWindowTitle mainWindowTitle, IActionRunner actionRunner, Lifetime lifetime, IFactory globalScopeFactory) {
			var wpfWindow = mainWindow.Window.Value;
			var devInfo = GetDevInfo();
			// Captured once, so each title change replaces the previous suffix instead of
			// appending to it.
			var originalTitle = wpfWindow.Title;
			mainWindowTitle.Title.Change.Advise_HasNew(lifetime, () => wpfWindow.Title = string.Format("{0}{1}{2}", originalTitle, mainWindowTitle.Title.Value, devInfo));
			actionRunner.BindAllActions(lifetime, wpfWindow);
			globalScopeFactory.Create<MainWindowStateTracker>(mainWindow, lifetime);
		}

		private static string GetDevInfo() {
			var message = string.Empty;
			if (!Defines.IsPublicBuild) {
				message += "                                      (Build: " + Assembly.GetExecutingAssembly().GetName().Version;
				if (!StringUtil.IsEmpty(Defines.ProductBranchName)) {
					message += "  Branch: " + Defines.ProductBranchName;
				}
				message += ")";
			}
			return message;
		}

		/// <summary>
		/// Runs from the queued action. The view model's exit signal closes the window. The Closing
		/// handler cancels the close unless CanClose is true, and terminates the global lifetime
		/// when it allows it. Content is set last, after command-line handling has queued its work.
		/// </summary>
		private void InjectMainPresenter(IWpfMainWindow mainWindow, ICommandLine commandLine, IActionBarManager actionBarManager, IFactory globalScopeFactory) {
			var window = mainWindow.Window.Value;
			var mainPresenter = globalScopeFactory.Create<MainVM>();
			mainPresenter.ExitApplicationSignal.Advise(EternalLifetime.Instance, window.Close);
			window.Closing += (_, args) => {
				if (mainPresenter.CanClose()) {
					myGlobalLTD.Terminate();
				}
				else {
					args.Cancel = true;
				}
			};
			HandleCommandLine(mainWindow.Window.Value, commandLine, mainPresenter);
			mainWindow.SetContent(new MainControl(mainPresenter, actionBarManager));
		}

		/// <summary>
		/// A first positional argument that names an existing file wins: it is opened as a
		/// workspace and the p key is not examined at all.
		/// </summary>
		private void HandleCommandLine(Window window, ICommandLine commandLine, MainVM mainVM) {
			if (commandLine.NonKeyedParameters.Count > 0 && File.Exists(commandLine.NonKeyedParameters[0])) {
				QueueWorkspaceOpening(window, FileSystemPath.Parse(commandLine.NonKeyedParameters[0]), mainVM);
			}
			else {
				StartProfilingIfSpecified(commandLine, mainVM, myHostManager);
			}
		}

		/// <summary>
		/// Returns whether the p key was present, even when its file was missing and nothing
		/// started. The file is read as a profile configuration, profiling starts, and the file is
		/// then deleted, so it is used only once.
		/// </summary>
		public static bool StartProfilingIfSpecified(ICommandLine commandLine, MainVM mainVM, JetBrains.Profiler.Host.IHostManager hostManager) {
			var isKeyDefined = commandLine.IsKeyDefined("p", false);
			if (isKeyDefined) {
				var startController = commandLine.TryGetKeyValue("p", false);
				if (StringUtil.IsEmpty(startController) || !File.Exists(startController)) {
					Logger.LogError("File does not exist: " + startController);
				}
				else {
					var profileConfigurationDocument = new XmlDocument();
					// With no resolver, loading does not fetch external resources the XML refers
					// to.
					profileConfigurationDocument.XmlResolver = null;
					profileConfigurationDocument.Load(startController);
					var	profileConfiguration = new ProfileConfiguration();
					profileConfiguration.ReadFromXml(hostManager, profileConfigurationDocument.DocumentElement);
					mainVM.Profile(profileConfiguration, true);
					File.Delete(startController);
				}
			}
			return isKeyDefined;
		}

		/// <summary>
		/// Defers the import until the window's first layout pass. The handler unsubscribes itself,
		/// so the import runs only once.
		/// </summary>
		private static void QueueWorkspaceOpening(Window window, FileSystemPath workspacePath, MainVM mainVM) {
			EventHandler eventHandler = null;
			eventHandler = (_, args) => {
				mainVM.ImportWorkspace(workspacePath);
				window.LayoutUpdated -= eventHandler;
			};
			window.LayoutUpdated += eventHandler;
		}

		/// <summary>
		/// Supplies the main window under FlashMainWindow.WpfMainWindow, with its priority set to
		/// 1000.
		/// </summary>
		private class WpfMainWindowDataRule : DataRule<IWpfMainWindow> {
			public WpfMainWindowDataRule(IWpfMainWindow wpfMainWindow) : base("_", FlashMainWindow.WpfMainWindow, wpfMainWindow) {
				myPriority = 1000;
			}
		}
	}
	/// <summary>
	/// Always enabled, because Update returns true. Execute calls FlashWindow with 4 when the data
	/// context holds a main window, and does nothing otherwise.
	/// </summary>
	[ActionHandler("FlashMainWindow")]
	public class FlashMainWindow : IActionHandler {
		#region IExecutableAction Members

		public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) {
			return true;
		}

		public void Execute(IDataContext context, DelegateExecute nextExecute) {
			var wpfMainWindow = context.GetData(WpfMainWindow);
			if (wpfMainWindow != null) {
				wpfMainWindow.FlashWindow(4u);
			}
		}

		#endregion

		public static readonly DataConstant<IWpfMainWindow> WpfMainWindow = new DataConstant<IWpfMainWindow>("WpfMainWindow");
	}

	[UsedImplicitly]
	internal class Log : ILog {
		/// <summary>
		/// The diagnostics configuration section sets whether logging is on and the file logging
		/// level before Logger.Init runs. The members below forward directly to the static Logger.
		/// </summary>
		public Log() {
			var jetBrainsDiagnosticsSection = (JetBrainsDiagnosticsSection)ConfigurationManager.GetSection("jetbrains.diagnostics");
			Logger.IsLoggingEnabled = jetBrainsDiagnosticsSection.Logging.IsEnabled;
			Logger.FileLoggingLevel = jetBrainsDiagnosticsSection.Logging.LoggingLevel;
			Logger.Init();
		}

		#region ILog Members

		public void Catch(Action action) {
			JetBrains.Util.Logging.Logger.Catch(action);
		}

		public T Catch<T>(Func<T> func) {
			return JetBrains.Util.Logging.Logger.Catch(func);
		}

		public void LogExceptionSilently(Exception ex) {
			JetBrains.Util.Logging.Logger.LogExceptionSilently(ex);
		}

		public void LogException(Exception ex) {
			JetBrains.Util.Logging.Logger.LogException(ex);
		}

		public void LogMessage(string message) {
			JetBrains.Util.Logging.Logger.LogMessage(message);
		}

		#endregion
	}
}
