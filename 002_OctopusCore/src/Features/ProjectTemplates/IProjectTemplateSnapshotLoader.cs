/*
 * Declares loaders for project template data: parameter values, parameters, variables, a resolved
 * version and a deployment process. Some members find a template by slug plus an UpgradeConstraint
 * version mask, others by an exact ProjectTemplateVersionIdentifier, and two work from a
 * ProjectReference alone.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Features.ProjectTemplates
{
    public interface IProjectTemplateSnapshotLoader
    {
        /// <summary>This loads from dynamo directly, it is preferable to use ILatestTemplatedProjectValuesLoader so that we load from where the values are stored rather than what they were the first time this templated project was saved.</summary>
        Task<ReadOnlyVariableCollection> LoadTemplatedProjectParameterValues(ProjectTemplateSlug projectTemplateSlug, UpgradeConstraint versionMask, SpaceId spaceId, TemplatedProjectValuesIdentifier templatedProjectValuesIdentifier, CancellationToken cancellationToken);
        /// <summary>
        /// Keyed by an exact version identifier, unlike the slug-and-mask method above it.
        /// </summary>
        Task<ReadOnlyVariableCollection> LoadProjectTemplateParameterValues(ProjectTemplateVersionIdentifier id, SpaceId spaceId, CancellationToken cancellationToken);
        /// <summary>
        /// Synchronous twin of LoadProjectTemplateParameterValues, with the same keys and no
        /// cancellation token.
        /// </summary>
        ReadOnlyVariableCollection LoadProjectTemplateParameterValuesSync(ProjectTemplateVersionIdentifier id, SpaceId spaceId);
        /// <summary>
        /// Takes the same slug and version mask as LoadTemplatedProjectParameterValues, but returns
        /// a list of parameters rather than a variable collection.
        /// </summary>
        Task<IReadOnlyList<ProjectTemplateParameter>> LoadParameters(ProjectTemplateSlug projectTemplateSlug, UpgradeConstraint versionMask, SpaceId spaceId, CancellationToken cancellationToken);
        Task<ReadOnlyVariableCollection> LoadVariables(ProjectTemplateVersionIdentifier id, SpaceId spaceId, CancellationToken cancellationToken);
        Task<DeploymentProcess> LoadAsDeploymentProcessForTemplatedProject(ProjectReference projectReference, CancellationToken cancellationToken);
        Task<ProjectTemplateVersion> LoadProjectTemplateVersionResolvedByUpgradeConstraint(ProjectReference projectReference, CancellationToken cancellationToken);
        /// <summary>
        /// Answers with a plain bool for a slug within a space.
        /// </summary>
        Task<bool> IsProjectTemplateShared(ProjectTemplateSlug slug, SpaceId spaceId, CancellationToken cancellationToken);
    }
}
