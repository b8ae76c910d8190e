/*
 * Sets up the registrations that outlive any single console command: the console, threading, host
 * manager, launcher, workspace exporter, snapshot converter factory, debugger libs collector and
 * task scheduler. Formatters are added afterwards through the chainable Register overloads.
 * CreateCommandScope layers a CommandScope on this builder with a child lifetime, so command
 * singletons end with that child while these registrations remain.
 */
using System;
using Armature;
using JetBrains.Annotations;
using JetBrains.Application.I18n;
using JetBrains.Application.Threading;
using JetBrains.Common.Util;
using JetBrains.Common.Util.Tasks;
using JetBrains.Common.Util.Tasks.Impl;
using JetBrains.dotMemory.Assembler;
using JetBrains.dotMemory.Core;
using JetBrains.dotMemory.Shellless.ConsoleUtils;
using JetBrains.dotMemory.Model.Conversion.ClrDump;
using JetBrains.dotMemory.Model.Conversion.Profiler;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.dotMemory.Model.Interface.Conversion.ClrDump;
using JetBrains.dotMemory.Model.Interface.Conversion.Profiler;
using JetBrains.dotMemory.Dal.Interface.Workspace;
using JetBrains.dotMemory.Shellless.Workspace.Impl;
using JetBrains.dotMemory.Profiling.CommandLine;
using JetBrains.dotMemory.Profiling.v2;
using JetBrains.dotMemory.Profiling.v2.Impl;
using JetBrains.Lifetimes;
using JetBrains.Profiler;
using JetBrains.Profiler.Windows.Impl;
using JetBrains.Util.CommandLineMapper;

namespace JetBrains.dotMemory.ConsoleRunner.Assembler
{
    public sealed class ConsoleScope : StandardFactory
    {
        /// <summary>
        /// Kept so each command scope gets a sub-lifetime of it; terminating this lifetime
        /// therefore also terminates every command scope.
        /// </summary>
        private readonly Lifetime myLifetime;

        public ConsoleScope(Lifetime lifetime, [NotNull] IConsole console)
            : base("ConsoleScope")
        {
            if (console == null)
                throw new ArgumentNullException(nameof(console));
            
            myLifetime = lifetime;
            
            // The culture context is ensured before any registration and is bound to the console
            // lifetime.
            StandaloneCultureContextComponent.Ensure(lifetime);
            
            Builder.Treat<IConsole>().AsInstance(console);

            Builder.Treat<UserInterface>().AsIs().AsSingleton();

            // The same Invocator is registered as IThreading and handed to the host manager, so
            // both share one threading instance.
            var threading = new Invocator(lifetime);
            Builder.Treat<IThreading>().AsInstance(threading);
            Builder.Treat<IHostManager>().AsInstance(new WindowsHostManager(lifetime, threading));

            Builder.Treat<Lifetime>().AsInstance(lifetime);
            
            Builder.Treat<ICoreLogsHandler>().AsCreated<CoreLogsRedirectHandler>().AsSingleton(lifetime);

            Builder.Treat<IProfilingLauncher>().AsCreated<ProfilingLauncher>().AsSingleton(lifetime);
            
            // The exporter compresses the entries of the workspace file.
            Builder.Treat<IWorkspaceExporter>().AsCreated<ZippedJsonWorkspaceProcessor>().UsingArguments(true).AsSingleton(lifetime);

            // This is the default converter factory; a command scope in raw-save mode replaces it
            // with a no-op converter.
            Builder.Treat<Func<ISnapshotConverter>>().AsInstance(() => new CoreSnapshotConverter());

            Builder.Treat<IDebuggerLibsCollector>().AsCreated<DebuggerLibsCollector>().AsSingleton(lifetime);

            Builder.Treat<ICanScheduleTaskInternal>().AsInstance(ThreadPoolTaskScheduler.Instance);
        }

        /// <summary>
        /// Returns this scope so registrations can be chained after construction.
        /// </summary>
        public ConsoleScope Register(IOptionFormatter formatter)
        {
            Builder.Treat<IOptionFormatter>().AsInstance(formatter);
            return this;
        }
        
        public ConsoleScope Register(IExampleFormatter formatter)
        {
            Builder.Treat<IExampleFormatter>().AsInstance(formatter);
            return this;
        }

        // Command scope

        public IFactory CreateCommandScope([NotNull] ICommandOptions commandOptions)
        {
            if (commandOptions == null)
                throw new ArgumentNullException(nameof(commandOptions));
            // Each call creates a new CommandScope with its own "Command" sub-lifetime, so
            // singletons registered there are separate for each call.
            return new CommandScope(myLifetime.CreateSubLifetime("Command"), Builder, commandOptions);
        }
    }
}
