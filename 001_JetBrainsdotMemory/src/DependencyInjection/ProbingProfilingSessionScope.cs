/*
 * Builds a dependency-injection scope for a probing profiling session on top of a shared session
 * scope's injector. The constructor creates a per-session data storage location, registers
 * temporary storages, and replaces the workspace data access and the profiling session model with
 * overriding instances. Only then does it register the view models, so that they resolve those
 * overrides. A boolean property registered under the "PrivateSUMP" token is shared by the session
 * and realtime view models.
 */
namespace JetBrains.dotMemory.DependencyInjection
{
	using System;

	using BL.Settings;

	using Common.Util;
	using Common.Util.Shell;

	using DataFlow;

	using JetBrains.Annotations;
	using JetBrains.JetInjector;

	using Model;
	using Model.Interface;

	using Presentation;
	using Presentation.Interface.ProfilingSession;
	using Presentation.ProfilingSession;

	public class ProbingProfilingSessionScope : StandardFactory<IProfilingSessionScopeFactory>, IProfilingSessionScopeFactory
	{
		private readonly Lifetime myLifetime;

		public ProbingProfilingSessionScope([NotNull] ProfilingSessionSharedScope sharedScope, [NotNull] IDataStorageLocationRoot dataStorageLocationRoot,
											[NotNull] IWorkspaceDal overridenWorkspaceDal, [NotNull] FullLifetime probingFullLifetime) : base(sharedScope.Injector)
		{
			if (sharedScope == null)
			{
				throw new ArgumentNullException("sharedScope");
			}
			if (dataStorageLocationRoot == null)
			{
				throw new ArgumentNullException("dataStorageLocationRoot");
			}
			if (overridenWorkspaceDal == null)
			{
				throw new ArgumentNullException("overridenWorkspaceDal");
			}
			if (probingFullLifetime == null)
			{
				throw new ArgumentNullException("probingFullLifetime");
			}

			// The runtime lifetime is kept for the singleton registration in RegisterViewModel,
			// while the persistence lifetime goes only to the storage location and the model
			// wrapper.
			myLifetime = probingFullLifetime.RuntimeLifetime;

			// The location is named by the session GUID string, so each session gets its own
			// location, and it lives for the persistence lifetime.
			DataStorageLocation profilingSessionDataLocation = dataStorageLocationRoot.CreateLocation(
				sharedScope.ProfilingSessionDescriptor.SessionGuid.ToString(), probingFullLifetime.PersistenceLifetime);

			DataStoragesRegistrar.RegisterProbingScopeTemp(Injector, profilingSessionDataLocation, probingFullLifetime.RuntimeLifetime);

			// Registering an instance makes every resolution through this injector receive the
			// overriding data access object rather than the shared scope's one.
			Injector.Treat<IWorkspaceDal>().AsInstance(overridenWorkspaceDal);

			// The base model comes from the shared scope before the wrapper is registered, so the
			// wrapper can decorate it without resolving itself.
			IProfilingSessionModel baseModel = sharedScope.Create<IProfilingSessionModel>();
			var probingProfilingSessionModel = new ProfilingSessionModelWrapper(baseModel, overridenWorkspaceDal, profilingSessionDataLocation, probingFullLifetime);

			Injector.Treat<IProfilingSessionModel>().AsInstance(probingProfilingSessionModel);

			RegisterViewModel();
		}

		private void RegisterViewModel()
		{
			Injector.Register<SnapshotComparisonThumbnail>();

			// Because the property is a singleton for the runtime lifetime, the session view model
			// and the realtime view model, which both ask for this token, get one shared property.
			Injector.Treat<IProperty<bool>>().WithToken("PrivateSUMP").As<IApplicationSettings, IProbingScopeStateSettings>(
				CreatePrivateShowUnmanagedMemoryProperty).AsSingleton(myLifetime);

			Injector.Treat<IProfilingSessionVM>().As<ProfilingSessionVM>(true).UsingParameters(
				For.Parameter<IProperty<bool>>().UseToken("PrivateSUMP"));

			Injector.Treat<ISnapshotDescriptionVM>().As<SnapshotDescriptionVM>(true);
			Injector.Treat<IComparisonPreviewVM>().As<ComparisonPreviewVM>(true);

			Injector.Treat<Presentation.Interface.Realtime.IRealtimeVM>().As<Presentation.Realtime.RealtimeVM>(true).UsingParameters(
				For.Parameter<IProperty<bool>>().UseToken("PrivateSUMP"),
				For.Parameter<System.Collections.Generic.IList<int>>().UseValue(ProfilingSessionSharedScope.MainChartEventTypes));
			Injector.Treat<Presentation.Interface.Realtime.IRealtimeAvailabilityWrapperVM>().As<Presentation.Realtime.RealtimeAvailabilityWrapperVM>(true);
		}

		/// <summary>
		/// The private key is seeded once from the application settings and then left alone. For
		/// example, if the application setting ShowUnmanagedMemory is true and the private key is
		/// undefined, the private value becomes true, and later application changes no longer reach
		/// it.
		/// </summary>
		private IProperty<bool> CreatePrivateShowUnmanagedMemoryProperty([NotNull] IApplicationSettings applicationScopeSettings, [NotNull] IProbingScopeStateSettings privateSettings)
		{
			if (applicationScopeSettings == null)
			{
				throw new ArgumentNullException("applicationScopeSettings");
			}
			if (privateSettings == null)
			{
				throw new ArgumentNullException("privateSettings");
			}

			var key = privateSettings.GetKey<ProfilingSessionVMSettingsKey>();
			if (!key.GetEntry().IsDefined)
			{
				OptionsGeneralSettingsKey source = applicationScopeSettings.GetKey<OptionsGeneralSettingsKey>().GetEntry();
				key.SetEntry(new ProfilingSessionVMSettingsKey(source.ShowUnmanagedMemory));
			}
			// The returned property is bound to the ShowUnmanagedMemory member of the private key.
			return key.GetProperty((ProfilingSessionVMSettingsKey _) => _.ShowUnmanagedMemory);
		}
	}
}
