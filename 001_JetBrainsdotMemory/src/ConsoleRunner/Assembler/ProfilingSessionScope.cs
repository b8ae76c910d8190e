/*
 * Sets up a dependency scope for one profiling session on top of the parent builder. The profiler
 * core and the session lifetime go in as fixed instances. The session folder is built from the
 * workspace folder, using the core's session id and streaming file. Streaming data access is
 * registered through StreamingRegistrator. The model, broadcaster, trigger and user-mark services
 * are singletons bound to the session lifetime.
 */
namespace JetBrains.dotMemory.ConsoleRunner.Assembler
{
  using Armature.Core;
  using JetBrains.Annotations;
  using JetBrains.Common.Util.DataPipes;
  using JetBrains.dotMemory.Assembler;
  using JetBrains.dotMemory.ConsoleRunner.Commands;
  using JetBrains.dotMemory.Core.Structure;
  using JetBrains.dotMemory.Model;
  using JetBrains.dotMemory.Model.Interface;
  using JetBrains.dotMemory.Model.Interface.Realtime;
  using JetBrains.dotMemory.Model.Interface.Timeline;
  using JetBrains.dotMemory.Dal.Interface.Workspace.Structure;
  using JetBrains.dotMemory.Model.Realtime;
  using JetBrains.dotMemory.Model.Timeline;
  using JetBrains.dotMemory.Profiling.Triggers.Impl;
  using JetBrains.dotMemory.Profiling.v2;
  using JetBrains.Lifetimes;
  using JetBrains.Util;

  public sealed class ProfilingSessionScope : StandardFactory
  {
    public ProfilingSessionScope(
      [NotNull] Builder parentBuilder,
      Lifetime lifetime,
      [NotNull] IProfilerCore core) : base(nameof(ProfilingSessionScope), parentBuilder)
    {
      Builder.Treat<IProfilerCore>().AsInstance(core);
      Builder.Treat<Lifetime>().AsInstance(lifetime);

      // These values are read once, here, so the folder factory below uses what the core reports
      // when the scope is built rather than reading the core again later.
      var sessionId = core.ProfilingSessionId;
      var streamingFile = core.StreamingFile;
      Builder.Treat<Rooted<ProfilingSessionFolder>>().AsCreatedWith(
        (Rooted<WorkspaceFolder> workspaceFolder) => workspaceFolder.ToRooted(
          (WorkspaceFolder x) => x.ProfilingSessionFolder(sessionId, streamingFile))).
        AsSingleton();

      StreamingRegistrator.RegisterDal(Builder, core.Streaming, lifetime);

      Builder.Treat<IPrivateBytesModel>().AsCreated<PrivateBytesModel>().AsSingleton(lifetime);

      // Reading of the streaming data is always enabled for the broadcaster.
      Builder.Treat<IStreamingBroadcaster>().
        AsCreated<StreamingBroadcaster>().
        UsingArguments(DataProviders.True).
        AsSingleton(lifetime);
      // TriggerBuilder and UserMarksSupport are registered as their own concrete types, with no
      // interface in front of them.
      Builder.Treat<TriggerBuilder>().AsIs().AsSingleton(lifetime);
      Builder.Treat<UserMarksSupport>().AsIs().AsSingleton(lifetime);
    }
  }
}
