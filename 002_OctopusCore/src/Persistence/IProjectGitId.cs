/*
 * A Git id for a project that exposes its ProjectId and its legacy string form.
 */
using Octopus.Core.Model.Git;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Persistence;

public interface IProjectGitId : IGitId, IPersistenceTypedId
{
    public ProjectId ProjectId { get; }
}
