/*
 * Builds the dependency registrations for one console command on top of a parent builder. It
 * registers the command options object, then switches on optional features according to which
 * option interfaces that object implements: workspace, recovery, raw saving and service messages.
 * Each command verb is bound under its own string tag as a singleton tied to the command lifetime.
 * Workspace support also adds its tag to a list, which is read lazily when the mixin array is
 * first built. Profiling session scopes are cached per session id in a dictionary shared by the
 * factory delegate and the lifetime termination callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armature;
using Armature.Core;
using JetBrains.Annotations;
using JetBrains.dotMemory.Assembler;
using JetBrains.dotMemory.ConsoleRunner.Commands;
using JetBrains.dotMemory.ConsoleRunner.Commands.Internals;
using JetBrains.dotMemory.ConsoleRunner.ServiceMessages;
using JetBrains.dotMemory.Core.Structure;
using JetBrains.dotMemory.Model.Conversion.Profiler;
using JetBrains.dotMemory.Dal.Interface;
using JetBrains.dotMemory.Model.Interface.Conversion.Profiler;
using JetBrains.dotMemory.Model.Interface.Workspace;
using JetBrains.dotMemory.Dal.Interface.Workspace.Structure;
using JetBrains.dotMemory.Shellless.Workspace.Impl;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.Lifetimes;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.Util;

namespace JetBrains.dotMemory.ConsoleRunner.Assembler
{
    public sealed class CommandScope : StandardFactory
    {
        /// <summary>
        /// Every access, including the removal in the termination callback, locks this dictionary
        /// itself.
        /// </summary>
        private readonly Dictionary<ProfilingSessionId, ProfilingSessionScope> mySessionScopes;

        public CommandScope(Lifetime lifetime, [NotNull] Builder parentBuilder, [NotNull] ICommandOptions commandOptions)
            : base("CommandScope", parentBuilder)
        {
            // Any request for an options type derived from ICommandOptions is answered with this
            // same object, so commands can ask for their specific options interface.
            Builder.TreatInheritorsOf<ICommandOptions>().AsInstance(commandOptions);

            Builder.Treat<WorkspaceNameBuilder>().AsIs().AsSingleton();
            // The name is computed once and stored under the "WorkspaceName" tag so the workspace
            // builder below can receive it by tag.
            Builder.Treat<string>("WorkspaceName").AsCreatedWith((WorkspaceNameBuilder e) => e.CreateName()).AsSingleton();

            // Raw saving is on only when the options implement ISupportSaveRaw and also report it;
            // options without that interface give false and the ".dms" extension.
            var isSaveAsRaw = commandOptions is ISupportSaveRaw saveRawOptions && saveRawOptions.IsSaveAsRaw();
            Builder.Treat<string>("SnapshotFileExtension").AsInstance(isSaveAsRaw ? ".dmrs" : ".dms");

            // The list stays empty when the options lack workspace support, and the mixin array
            // built at the end is then empty too.
            var mixinTags = new List<Type>();

            if (commandOptions is ISupportWorkspaceOptions supportWorkspaceOptions)
            {
                var workspaceOptions = supportWorkspaceOptions.GetWorkspaceOptions();

                var tempDir = supportWorkspaceOptions.GetTempDir();
                // A null temp dir skips the writability check and is passed on as null to
                // RecoverableWorkspaceBuilder.
                if (tempDir != null)
                    PathUtils.EnsureFolderWritable(tempDir);

                Builder.Treat<IWorkspaceFileNameGenerator>().AsCreated<TimestampedWorkspaceFileNameGenerator>().AsSingleton();

                // The constructor receives the temp dir by type and the two tagged strings by
                // parameter name, so those tags must be registered in this scope.
                Builder.Treat<IWorkspaceBuilder>()
                    .AsCreated<RecoverableWorkspaceBuilder>()
                    .UsingArguments(ForParameter.OfType<FileSystemPath>().UseValue(tempDir),
                        ForParameter.Named("snapshotFileExtWithDot").UseTag("SnapshotFileExtension"), ForParameter.Named("workspaceName").UseTag("WorkspaceName"))
                    .AsSingleton(lifetime);

                // The root is derived from the workspace builder, so resolving it first builds the
                // workspace builder singleton.
                Builder.Treat<Rooted<WorkspaceFolder>>()
                    .AsCreatedWith(static (IWorkspaceBuilder workspaceBuilder) => WorkspaceStructure.Root(workspaceBuilder.WorkspaceRootFolder))
                    .AsSingleton();

                Builder.Treat<IConsoleCommandMixin>(typeof(WorkspaceMixin))
                    .AsCreated<WorkspaceMixin>()
                    .AsSingleton(lifetime);
                mixinTags.Add(typeof(WorkspaceMixin));

                Builder.Treat<WorkspaceOptions>().AsInstance(workspaceOptions);
            }

            if (commandOptions is ISupportRecoveryOptions)
            {
                // Unlike the workspace branch, this generator registration has no singleton scope,
                // and the recovery builder gets a null path instead of a temp dir.
                Builder.Treat<IWorkspaceFileNameGenerator>().AsCreated<TimestampedWorkspaceFileNameGenerator>();
                
                Builder.Treat<ISupportWorkspaceRecovery>()
                    .AsCreated<RecoverableWorkspaceBuilder>()
                    .UsingArguments(ForParameter.OfType<FileSystemPath>().UseValue(null))
                    .AsSingleton(lifetime);
            }

            if (isSaveAsRaw)
            {
                // In this scope, this overrides the console-level converter factory, which would
                // otherwise produce CoreSnapshotConverter.
                Builder.Treat<Func<ISnapshotConverter>>().AsInstance(() => new NoopSnapshotConverter());
            }

            // Without messaging options, IMessagingService resolves to null, so anything consuming
            // it must handle a null service.
            if (commandOptions is ISupportServiceMessagingOptions supportServiceMessagingOptions)
            {
                Builder.Treat<IMessagingService>()
                    .AsCreated<MessagingService>()
                    .AsSingleton(lifetime);

                Builder.Treat<ServiceMessagingOptions>().AsInstance(supportServiceMessagingOptions.GetMessagingOptions());
            }
            else
                Builder.Treat<IMessagingService>().AsInstance(null);


            Builder.Treat<ProcessSupport>().AsIs().AsSingleton(lifetime);

            mySessionScopes = new Dictionary<ProfilingSessionId, ProfilingSessionScope>();
            // For example, two cores with the same session id get one shared scope. Once that
            // core's lifetime terminates, the next call with that id creates a fresh scope.
            Builder.Treat<Func<IProfilerCore, ProfilingSessionScope>>().AsInstance(core =>
            {
                lock (mySessionScopes)
                {

                    if (mySessionScopes.TryGetValue(core.ProfilingSessionId, out var sessionScope))
                    {
                        return sessionScope;
                    }

                    // The session scope lives for the core's lifetime, not the command's, and
                    // leaves the dictionary when that lifetime ends.
                    sessionScope = new ProfilingSessionScope(Builder, core.Lifetime, core);

                    mySessionScopes.Add(core.ProfilingSessionId, sessionScope);
                    // The removal takes the same lock because the termination callback runs
                    // separately from the factory call that registered it.
                    core.Lifetime.OnTermination(() => { lock (mySessionScopes) mySessionScopes.Remove(core.ProfilingSessionId); });

                    return sessionScope;
                }
            });

            Builder.Treat<ControlSupport>().AsIs().AsSingleton(lifetime);
            Builder.Treat<BrowserSupport>().AsIs().AsSingleton(lifetime);
            Builder.Treat<WinRtSupport>().AsIs().AsSingleton(lifetime);

            // Commands are distinguished only by these string tags, so resolving IConsoleCommand
            // needs the matching tag. A duplicate tag would make two registrations compete for the
            // same name.
            Builder.Treat<IConsoleCommand>("get-snapshot")
                .AsCreated<GetSnapshotCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("attach")
                .AsCreated<AttachCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("start")
                .AsCreated<StartStandaloneCommand>()
                .AsSingleton(lifetime);
            
            Builder.Treat<IConsoleCommand>("start-net-core")
                .AsCreated<StartNetCoreCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("start-winrt")
                .AsCreated<StartWinRtCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("list-winrt")
                .AsCreated<ListWinRtCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("start-windows-service")
                .AsCreated<StartWindowsServiceCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("start-wcf-service")
                .AsCreated<StartWcfServiceCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("list-wcf-host")
                .AsCreated<ListWcfHostCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("start-iis")
                .AsCreated<StartIisCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("start-iis-express")
                .AsCreated<StartIisExpressCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("list-iis-express")
                .AsCreated<ListIisExpressCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("profile-new-processes")
                .AsCreated<AnyNetProcessCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("recover")
                .AsCreated<RecoverCommand>()
                .AsSingleton(lifetime);

            Builder.Treat<IConsoleCommand>("pack-dbg-libs")
                .AsCreated<PackDbgLibsCommand>()
                .AsSingleton(lifetime);

            // The array is built on first resolution. Each collected tag is resolved through its
            // tagged registration, so only mixins whose option interfaces were present appear.
            Builder.Treat<IConsoleCommandMixin[]>()
                .AsCreatedWith(() => mixinTags.Select(tag => Builder.UsingTag(tag).Build<IConsoleCommandMixin>()).ToArray())
                .AsSingleton(lifetime);
        }
    }
}
