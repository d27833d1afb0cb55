/*
 * A platform hub Git id for a project template that exposes its identifier and a legacy string id.
 */
using Octopus.Core.Model.Git;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;

namespace Octopus.Core.Persistence;

public interface IProjectTemplateGitId : IPlatformHubGitId, IGitId, IPersistenceTypedId
{
    ProjectTemplateIdentifier ProjectTemplateId { get; }
}
