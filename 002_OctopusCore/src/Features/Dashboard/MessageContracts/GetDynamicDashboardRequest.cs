/*
 * Message for building a dashboard from explicit project and environment lists within one required
 * space. Both lists default to empty arrays rather than null, and the handler puts them in place
 * of the default configuration's included lists. IncludePrevious is passed on to the resource
 * factory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Dashboard.MessageContracts
{
    [MessageContract]
    public class GetDynamicDashboardRequest : IRequest<GetDynamicDashboardRequest, GetDynamicDashboardResponse>, ISpaceScoped
    {
        protected GetDynamicDashboardRequest()
        {
        }

        public GetDynamicDashboardRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Optional]
        public IReadOnlyCollection<ProjectId> Projects { get; set; } = Array.Empty<ProjectId>();

        [Optional]
        public IReadOnlyCollection<DeploymentEnvironmentId> Environments { get; set; } = Array.Empty<DeploymentEnvironmentId>();

        [Optional]
        public bool IncludePrevious { get; set; }
    }
}
