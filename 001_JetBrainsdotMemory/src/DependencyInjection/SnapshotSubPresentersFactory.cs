/*
 * Creates the snapshot view's sub-presenters by resolving presenter interfaces from an injected
 * factory. Each method passes the caller's lifetime to the factory and returns the result typed
 * only as IPresenter. Callers therefore need no knowledge of the concrete presenter types, which
 * are chosen by the factory's registrations.
 */
namespace JetBrains.dotMemory.DependencyInjection
{
	using System;

	using DataFlow;

	using JetBrains.Annotations;

	using Model.Interface;

	using Presentation;
	using Presentation.Interface;
	using Presentation.Interface.Snapshots;
	using Presentation.Interface.Snapshots.Heaps;
	using Presentation.Interface.Snapshots.Heaps.Details;

	[UsedImplicitly]
	public class SnapshotSubPresentersFactory : ISnapshotSubPresentersFactory
	{
		private readonly IFactory myFactory;

		public SnapshotSubPresentersFactory([NotNull] IFactory factory)
		{
			if (factory == null)
			{
				throw new ArgumentNullException("factory");
			}

			myFactory = factory;
		}

		public IPresenter CreateHeapListPresenter(Lifetime lifetime)
		{
			return myFactory.Create<IHeapListPresenter>(lifetime);
		}

		public IPresenter CreateQueriesPresenter(Lifetime lifetime)
		{
			return myFactory.Create<IQueriesPresenter>(lifetime);
		}

		public IPresenter CreateSunburstDiagramPresenter(Lifetime lifetime)
		{
			return myFactory.Create<ISunburstDiagramPresenter>(lifetime);
		}
	}
}
