/*
 * Holds the Git reference resolved for each trigger source and answers lookups by source.
 */
using System.Collections.Generic;
using Octopus.Git.Repositories.References;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

public class ResolvedGitReferenceLookup
{
    readonly IReadOnlyDictionary<GitTriggerSource, GitRepositoryReference> lookup;

    public ResolvedGitReferenceLookup(IReadOnlyDictionary<GitTriggerSource, GitRepositoryReference> lookup)
    {
        this.lookup = lookup;
    }

    public GitRepositoryReference TryGetResolvedGitReference(GitTriggerSource source)
    {
        // A source absent from the lookup yields null rather than throwing.
        if (!lookup.TryGetValue(source, out var result))
            return null;

        return result;
    }
}
