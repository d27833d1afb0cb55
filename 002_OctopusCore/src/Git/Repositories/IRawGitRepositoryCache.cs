/*
 * Cache of raw Git repositories keyed by repository key, with get-or-add, listing, removal and
 * flushing.
 */
using System;
using System.Collections.Generic;
using Octopus.Git.Repositories;

namespace Octopus.Core.Git.Repositories;

public interface IRawGitRepositoryCache
{
    IRawGitRepository GetOrAdd(IGitRepositoryKey key, Func<IGitRepositoryKey, IRawGitRepository> addAction);

    IReadOnlyCollection<IRawGitRepository> GetAll();

    bool Remove(IRawGitRepository repository);

    void Flush();
}
