using JetBrains.DataFlow;
using JetBrains.dotMemory.Model.Interface;
using JetBrains.Util;

namespace JetBrains.dotMemory.DependencyInjection
{
  /// <summary>
  /// Passes everything through to the original data layer except ProfilingSessions, whose scopes
  /// are rewrapped for probing.
  /// </summary>
  public class WorkspaceDalWrapper : IWorkspaceDal
  {
    readonly IWorkspaceDal myWorkspaceDal;


    readonly IListEvents<IFactory> myProfilingSessionScopes;

    public WorkspaceDalWrapper(IWorkspaceDal originalDal, DataStorageLocation dataStorageLocation, JetBrains.Common.Util.FullLifetime probingFullLifetime)
    {
      myWorkspaceDal = originalDal;
      myProfilingSessionScopes = new ListEvents<IFactory>(probingFullLifetime.RuntimeLifetime, GetType().Name + "." + @nameof.Property<IListEvents<IFactory>>(() => ProfilingSessions));
      // The source flow is subscribed under the probing runtime lifetime, as long as the target
      // list lives. Each session scope's lifetime ends when the session leaves the workspace. Each
      // session scope must be a ProfilingSessionSharedScope, or the cast throws.
      myWorkspaceDal.ProfilingSessions.FlowInto(probingFullLifetime.RuntimeLifetime, myProfilingSessionScopes, (profilingSessionLifetime, originProfilingSessionScope) =>
      {
        var profilingSessionLifetimeDefinition = probingFullLifetime.Define();
        profilingSessionLifetime.AddAction(profilingSessionLifetimeDefinition.Terminate);
        return new ProbingProfilingSessionScope(
          (ProfilingSessionSharedScope) originProfilingSessionScope,
          dataStorageLocation,
          this,
          profilingSessionLifetimeDefinition.FullLifetime
          );
      });
    }

    public IListEvents<IFactory> ProfilingSessions
    {
      get { return myProfilingSessionScopes; }
    }

    public FileSystemPath WorkspaceIndexFilePath
    {
      get { return myWorkspaceDal.WorkspaceIndexFilePath; }
    }

    /// <summary>
    /// Saving is done by the wrapped data layer, so the probing wrappers are not involved.
    /// </summary>
    public void Save(string workspaceName)
    {
      myWorkspaceDal.Save(workspaceName);
    }

    public bool IsSaved
    {
      get { return myWorkspaceDal.IsSaved; }
    }
  }
}
