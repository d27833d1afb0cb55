/*
 * Request for the weekly deployment count report, scoped to a space and carrying the projects to
 * report on; it is marked obsolete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Reporting.MessageContracts
{
    [Obsolete("This reporting is superseded by Insights")]
    [MessageContract]
    public class GetDeploymentCountOverTimeReportRequest :
        IRequest<GetDeploymentCountOverTimeReportRequest, GetDeploymentCountOverTimeReportResponse>, ISpaceScoped
    {
        protected GetDeploymentCountOverTimeReportRequest()
        {
        }

        /// <summary>
        /// Both values are stored as given; a null project list is not rejected here and is only
        /// marked Required on the property.
        /// </summary>
        public GetDeploymentCountOverTimeReportRequest(IReadOnlyCollection<ProjectId>? projectIds, SpaceId spaceId)
        {
            ProjectIds = projectIds;
            SpaceId = spaceId;
        }

        [Required]
        public IReadOnlyCollection<ProjectId>? ProjectIds { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
