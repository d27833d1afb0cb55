/*
 * Internal (assembly-only) interface requiring a read-only ProjectGroupId, so code can treat
 * different implementers alike through that one property.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Dashboard.Bff.Mapping
{
    interface IPagedReference
    {
        ProjectGroupId ProjectGroupId { get; }
    }
}
