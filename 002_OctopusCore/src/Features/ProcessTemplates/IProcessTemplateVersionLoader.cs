using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates
{
    /// <summary>
    /// Loads the process template steps a process refers to, within one space.
    /// </summary>
    public interface IProcessTemplateVersionLoader
    {
        /// <summary>
        /// Loads the referenced template steps as a plain list.
        /// </summary>
        Task<List<ProcessTemplateStepReference>> LoadProcessTemplateStepReferences(IProcess process, SpaceId spaceId, CancellationToken cancellationToken);

        /// <summary>
        /// Returns a result instead of a plain list, so callers can check for missing or unshared
        /// templates before expanding.
        /// </summary>
        Task<ProcessTemplateVersionLoadResult> TryLoadProcessTemplateStepReferences(IProcess process, SpaceId spaceId, CancellationToken cancellationToken);

        /// <summary>
        /// This method is used by the PermissionsQueryAuthorizationExecutor, which needs to be able to load a
        /// process template version when executing queries, and therefore it needs to be executed
        /// as the system.
        /// </summary>
        Task<ProcessTemplateVersion> LoadProcessTemplateVersionAsSystem(string slug, string version, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Why a referenced process template could not be used: it exists but is not shared, or it was
    /// not found at all.
    /// </summary>
    public enum MissingReason
    {
        Unshared,
        NotFound
    }
}
