/*
 * Command for the "any .NET process" mode, built on StartCommandBase with AnyNetProcessOptions. It
 * uses the "preparing" text as the title. When the base class reports readiness, it prints a
 * separator and a ready notice, then sends a ready service message through the injected messaging
 * service.
 */
using System;
using JetBrains.Annotations;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.Lifetimes;
using JetBrains.dotMemory.Resources;


namespace JetBrains.dotMemory.ConsoleRunner.Commands
{
  public sealed class AnyNetProcessCommand : StartCommandBase<AnyNetProcessOptions>
  {
    [NotNull] private readonly IMessagingService myMessagingService;

    public AnyNetProcessCommand(
      Lifetime lifetime,
      [NotNull] IConsole console,
      [NotNull] IProfilingLauncher launcher,
      [NotNull] IWorkspaceBuilder workspaceBuilder,
      [NotNull] ControlSupport controlSupport,
      [NotNull] AnyNetProcessOptions options,
      [NotNull] IMessagingService messagingService)
      : base(lifetime, console, launcher, workspaceBuilder, controlSupport, options)
    {
      myMessagingService = messagingService ?? throw new ArgumentNullException(nameof(messagingService));
    }


    protected override string FormatTitle()
    {
      return TextResources.ProfilerVM_State_Preparing;
    }

    protected override void OnReady()
    {
      // The dash line is as long as the title from FormatTitle, so it underlines it exactly: a
      // 12-character title gives 12 dashes.
      Console.Info(new string('-', TextResources.ProfilerVM_State_Preparing.Length));
      Console.Info(TextResources.ProfilerVM_State_Ready_AllProcesses);
      // A "ready" service message goes out only if service output is enabled in MessagingService;
      // otherwise it is just logged.
      myMessagingService.Send(new ReadyServiceMessage());
    }
  }
}
