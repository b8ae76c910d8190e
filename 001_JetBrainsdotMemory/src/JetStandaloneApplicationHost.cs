/*
 * Starts a standalone WPF application: it sets up exception reporting, builds a component
 * container and a JetEnvironment around a main window, then runs the WPF message loop until that
 * window closes. RunApplication is the entry point and wraps everything in a lifetime from
 * MainUsing. Each exception reporter is attached to that lifetime with AddDispose, so ending the
 * lifetime after the run disposes them. The application descriptor is created only after the first
 * reporter is attached, so a failure in the descriptor factory can still be reported.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.Progress;
using JetBrains.Application.UI.Components;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.ExceptionReport;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.dotMemory
{
  public class JetStandaloneApplicationHost : IJetHost
  {
    [NotNull] private readonly JetEnvironment myEnvironment;
    [NotNull] private readonly Window myMainWindow;

    private JetStandaloneApplicationHost([NotNull] Lifetime lifetime, [NotNull] IApplicationDescriptor appDescriptor, [NotNull] string[] commandLine)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (appDescriptor == null)
        throw new ArgumentNullException("appDescriptor");

      myMainWindow = new WpfWindow {Title = appDescriptor.ProductFullName, WindowStartupLocation = WindowStartupLocation.CenterScreen};

      // The window and the command line, with its working directory, are registered before
      // Compose, so the environment built next can take them from the container.
      var container = new JetBrains.Application.Components.ComponentContainer(lifetime, "JetStandaloneApplicationHost");
      container
        .Register(myMainWindow)
        .Register(new HostCommandLine(FileSystemUtil.GetCurrentDirectory(), commandLine))
        .Compose();

      JetEnvironment env = null;
      // env is set inside the lambda and read after Execute returns, so the field depends on the
      // guard running the action before returning.
      ReentrancyGuard.Current.Execute("JetStandaloneApplicationHost.ctor", () =>
      {
        var environmentConfig = JetEnvironmentConfiguration.CreateWithStandardConfigs("Standalone");
        env = new JetEnvironment(lifetime, environmentConfig, container);
        env.HasDefaultProduct = true;
        env.Products.Add(lifetime, appDescriptor);
      });
      // ReSharper disable once AssignNullToNotNullAttribute
      myEnvironment = env;
    }

    public JetEnvironment Environment
    {
      get { return myEnvironment; }
    }

    private Window MainWindow
    {
      get { return myMainWindow; }
    }

    private static void MainUsing([NotNull, InstantHandle]Action<Lifetime> F)
    {
      if (F == null) throw new ArgumentNullException("F");

      // A child of the eternal lifetime, so nothing outside this method ends it early.
      var ld = Lifetimes.Define(EternalLifetime.Instance, "MainUsing");
      try
      {
        F(ld.Lifetime);
      }
      finally
      {
        // In the finally block, the lifetime and everything attached to it is disposed even when F
        // throws.
        ReentrancyGuard.Current.Execute("MainUsing", ld.Terminate);
      }
    }

    public static void RunApplication([NotNull] Func<IApplicationDescriptor> adProvider, string[] commandLine)
    {
      if (adProvider == null)
        throw new ArgumentNullException("adProvider");

      MainUsing(lifetime =>
      {
        Logger.Catch(() =>
        {
          // Attached before adProvider runs, so a failure in the factory is still shown in a
          // message box.
          Init_ExceptionReporter_NoAppDescriptor(lifetime);

          var appDescriptor = adProvider();

          Init_ExceptionReporter_WithAppDescriptor(lifetime, appDescriptor);

          var application = new App();

          application.InitializeComponent();
          application.DispatcherUnhandledException += (s, e) =>
          {
            var ee = e.Exception;
            GlobalExceptionManager.LogException(ee, () =>
            {
              Logger.LogException(ee);
            });
            // Marking the exception handled keeps WPF from ending the application after it has
            // been logged.
            e.Handled = true;
          };
          var host = new JetStandaloneApplicationHost(lifetime, appDescriptor, commandLine);
          // With explicit shutdown, closing other windows never ends the application; only the
          // Closed handler below does.
          application.ShutdownMode = ShutdownMode.OnExplicitShutdown;

          host.MainWindow.Closed += (_, __) => application.Shutdown();
          application.Run(host.MainWindow);
        });
      });
    }

    private static void Init_ExceptionReporter_NoAppDescriptor(Lifetime lifetime)
    {
      lifetime.AddDispose(new JetBrains.Application.ExceptionReport.ExceptionReporting(new MessageBoxExceptionReportService(),
        SimpleTaskExecutor.Instance,
        EmptyArray<IExceptionReportDataProvider>.Instance, new JetBrains.Application.ExceptionReport.ExceptionManager(lifetime, new NullExceptionStorageLocator(), null, null, null, null), new ReportAllExceptionReportStrategy()).AttachToLogger());
    }

    private static void Init_ExceptionReporter_WithAppDescriptor(Lifetime lifetime, IApplicationDescriptor appDescriptor)
    {
      // When exceptions are not shown to the user, a dead-end reporter is added. Otherwise one is
      // added only if an issue tracker exists; with neither, only the first reporter remains.
      if (!ExceptionReporting.IsShowingExceptionsToUser)
      {
        lifetime.AddDispose(ShellLessExceptionReporting.CreateDeadEnd(lifetime, appDescriptor).AttachToLogger());
      }
      else if (appDescriptor.IssueTracker != null)
      {
        lifetime.AddDispose(ShellLessExceptionReporting.CreateWithAppDescriptor(lifetime, appDescriptor).AttachToLogger());
      }
    }
  }
}
