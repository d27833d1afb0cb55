/*
 * Resolves the lifecycle behind a release or channel, the lifecycles a project uses, and the
 * environments those lifecycles cover, all asynchronously and cancellably. Most single lookups
 * come in pairs, one returning a full Lifecycle and one returning a LifecycleBase.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Lifecycles
{
    public interface ILifecycleService
    {
        Task<Lifecycle> GetLifecycle(Release release, CancellationToken cancellationToken);
        Task<LifecycleBase> GetLifecycleBase(Release release, CancellationToken cancellationToken);
        Task<Lifecycle> GetLifecycle(Channel channel, CancellationToken cancellationToken);
        Task<LifecycleBase> GetLifecycleBase(Channel channel, CancellationToken cancellationToken);
        /// <summary>
        /// These are the same release lookups as above, under names marking them as run with all
        /// permissions.
        /// </summary>
        Task<Lifecycle> GetLifecycleAsUserWithAllPermissions(Release release, CancellationToken cancellationToken);
        Task<LifecycleBase> GetLifecycleBaseAsUserWithAllPermissions(Release release, CancellationToken cancellationToken);
        Task<IReadOnlyList<Lifecycle>> GetAllLifecycles(Project project, CancellationToken cancellationToken);
        Task<IReadOnlyList<LifecycleBase>> GetAllLifecycleBases(Project project, CancellationToken cancellationToken);
        /// <summary>
        /// Channel-referenced lifecycles yield DeploymentEnvironmentBase items, while the
        /// all-lifecycles call below yields StaticDeploymentEnvironment items.
        /// </summary>
        Task<IReadOnlyList<DeploymentEnvironmentBase>> GetEnvironmentsForChannelReferencedLifecycles(Project project, CancellationToken cancellationToken);
        Task<IReadOnlyList<StaticDeploymentEnvironment>> GetEnvironmentsForAllLifecycles(Project project, CancellationToken cancellationToken);
        Task<ILookup<ProjectId, StaticDeploymentEnvironment>> GetStaticEnvironmentsForAllLifecyclesByProject(Project[] projects, CancellationToken cancellationToken);
        /// <summary>
        /// The optional type filter comes after the token, so a caller who passes types must also
        /// pass a token. Null is the default.
        /// </summary>
        Task<IReadOnlyList<DeploymentEnvironmentBase>> GetBaseEnvironmentsForAllLifecyclesForProject(
            Project project,
            CancellationToken cancellationToken,
            DeploymentEnvironmentType[]? environmentTypes = null);
        /// <summary>
        /// This is the same project-keyed lookup as above, named for spanning all spaces.
        /// </summary>
        Task<ILookup<ProjectId, StaticDeploymentEnvironment>> GetStaticEnvironmentsForAllLifecyclesByProjectAcrossAllSpaces(Project[] projects, CancellationToken cancellationToken);
    }
}
