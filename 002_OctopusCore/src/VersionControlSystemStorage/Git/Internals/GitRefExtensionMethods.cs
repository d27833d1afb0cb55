/*
 * Extension methods that check git refs are fully qualified and tell whether a branch ref is
 * protected for a project or settings. They also turn a stored reference into a GitRef. Protection
 * checks only consider values carrying the branch prefix, and any other ref is reported as
 * unprotected.
 */
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Git;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.VersionControlSystemStorage.Git.Internals;

public static class GitRefExtensionMethods
{
    public static void ThrowIfNotFullyQualified(this GitRef gitRef)
    {
        if (gitRef is GitBranch && !GitConstants.HasBranchPrefix(gitRef.Value))
        {
            throw new DomainException($"{gitRef.GetRefTypeName()} '{gitRef.Value}' is not fully qualified. It should start with 'refs/heads/'.");
        }

        if (gitRef is GitTag && !GitConstants.HasTagPrefix(gitRef.Value))
        {
            throw new DomainException($"{gitRef.GetRefTypeName()} '{gitRef.Value}' is not fully qualified. It should start with 'refs/tags/'.");
        }

        // Each check is independent, so a ref matching more than one type must satisfy every
        // applicable prefix.
        if (gitRef is GitNamedRef && !GitConstants.HasRefPrefix(gitRef.Value))
        {
            throw new DomainException($"{gitRef.GetRefTypeName()} '{gitRef.Value}' is not fully qualified. It should start with 'refs/'.");
        }
    }

    public static bool IsProtectedForProject(this GitNamedRef gitRef, Project project)
    {
        if (!GitConstants.HasBranchPrefix(gitRef.Value))
            return false;

        var name = gitRef.Value.ToGitBranch();
        // A project whose persistence settings are not git settings has no protected branches, so
        // the result is false.
        return project.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings && gitPersistenceSettings.IsProtectedBranch(name);
    }

    public static bool IsProtectedBranch(this GitNamedRef gitRef, GitPersistenceSettings gitPersistenceSettings)
    {
        if (!GitConstants.HasBranchPrefix(gitRef.Value))
            return false;

        var name = gitRef.Value.ToGitBranch();
        return gitPersistenceSettings.IsProtectedBranch(name);
    }

    public static GitRef ToGitCommitOrRef(this GitReference gitReference)
    {
        // The commit is used when present, and the ref only when the commit is null.
        return (gitReference.GitCommit ?? gitReference.GitRef).ToGitRef();
    }
}
