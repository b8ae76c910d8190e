/*
 * Creates presenters for a single object, identified by the object number held in an ObjectInfo.
 * The constructor builds a single-object set from that number once. Both reference presenters
 * receive that same set, while the retention, paths-to-roots and allocation call stack presenters
 * get the raw object number. The two reference presenters ask the factory for the same interface
 * and differ only in the token passed to UsingToken.
 */
using System;
using JetBrains.Annotations;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.dotMemory.Model.ObjectSets;
using JetBrains.dotMemory.Presentation;
using JetBrains.dotMemory.Presentation.Interface;
using JetBrains.dotMemory.Presentation.Interface.Objects.AllocationCallstack;
using JetBrains.dotMemory.Presentation.Interface.Objects.PathToRoot;
using JetBrains.dotMemory.Presentation.Interface.Objects.RetentionKeyPathes;
using JetBrains.dotMemory.Presentation.Interface.References;
using JetBrains.dotMemory.Presentation.Interface.ViewSwitching;
using JetBrains.DataFlow;

namespace JetBrains.dotMemory.DependencyInjection
{
  [UsedImplicitly]
  public class ObjectSubPresentersFactory : IObjectSubPresentersFactory
  {
    /// <summary>
    /// Token strings for UsingToken; they are the only difference between the held and holder
    /// presenter requests.
    /// </summary>
    public const string HeldsKey = "out";
    public const string HoldersKey = "in";

    readonly IFactory myFactory;
    readonly IObjectSet myObjectSet;
    readonly ObjectInfo myObjectInfo;

    public ObjectSubPresentersFactory([NotNull] IFactory factory, [NotNull] ObjectInfo objectInfo)
    {
      if (factory == null)
        throw new ArgumentNullException("factory");

      if (objectInfo == null)
        throw new ArgumentNullException("objectInfo");

      myFactory = factory;
      myObjectInfo = objectInfo;
      // The set is built eagerly, so both reference presenters share this one instance rather than
      // each creating its own.
      myObjectSet = myFactory.Create<SingleObjectSet>(myObjectInfo.ObjectNumber);
    }

    public IObjectReferencesPresenter CreateHeldsPresenter([NotNull] Lifetime lifetime, IViewModeEntry viewModeEntry)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      return myFactory
        .UsingToken(HeldsKey)
        .Create<IObjectReferencesPresenter>(myObjectSet, viewModeEntry, lifetime);
    }

    [NotNull]
    public IObjectReferencesPresenter
      CreateHoldersPresenter([NotNull] Lifetime lifetime, IViewModeEntry viewModeEntry)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      var result = myFactory
        .UsingToken(HoldersKey)
        .Create<IObjectReferencesPresenter>(myObjectSet, viewModeEntry, lifetime);

      // A null from the factory becomes InvalidOperationException, which keeps the [NotNull]
      // return promise.
      if (result == null)
        throw new InvalidOperationException();

      return result;
    }

    public IObjectRetentionKeyPathesPresenter CreateObjectPrincipalRetentionPresenter(Lifetime lifetime, IViewModeEntry viewModeEntry)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      // The object number is passed rather than the set built in the constructor.
      return myFactory.Create<IObjectRetentionKeyPathesPresenter>(myObjectInfo.ObjectNumber, viewModeEntry, lifetime);
    }

    public IObjectPathsToRootsAnalyzerPresenter
      CreateObjectPathsToRootsAnalyzerPresenter([NotNull] Lifetime lifetime, IViewModeEntry viewModeEntry)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      return myFactory.Create<IObjectPathsToRootsAnalyzerPresenter>(myObjectInfo.ObjectNumber, viewModeEntry, lifetime);
    }

    public IObjectAllocationCallstackPresenter CreateObjectAllocationCallstackPresenter(Lifetime lifetime, IViewModeEntry viewModeEntry, string objectTitle)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");


      // objectTitle is passed through as given, placed between the view mode entry and the
      // lifetime.
      return myFactory.Create<IObjectAllocationCallstackPresenter>(myObjectInfo.ObjectNumber, viewModeEntry, objectTitle, lifetime);
    }
  }
}
