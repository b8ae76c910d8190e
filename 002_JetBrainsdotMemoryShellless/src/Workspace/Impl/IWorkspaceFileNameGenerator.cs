/*
 * Provides a wildcard that matches files of any workspace and one for a named workspace. It also
 * generates a file name from a workspace name.
 */
using JetBrains.Annotations;

namespace JetBrains.dotMemory.Shellless.Workspace.Impl
{
    public interface IWorkspaceFileNameGenerator
    {
        [NotNull] string AnyWorkspaceWildcard { get; }
        [NotNull] string GetWorkspaceWildcard([NotNull] string workspaceName);
        [NotNull] string Generate([NotNull] string workspaceName);
    }
}
