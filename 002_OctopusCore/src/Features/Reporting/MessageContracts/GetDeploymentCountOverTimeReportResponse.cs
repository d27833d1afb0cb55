/*
 * Response carrying one deployment-count resource for each project that had deployments in the
 * window; the handler passes an array, which may be empty.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Reporting.MessageContracts
{
    [MessageContract]
    public class GetDeploymentCountOverTimeReportResponse
    {
        /// <summary>
        /// This parameterless constructor leaves the collection unset.
        /// </summary>
        protected GetDeploymentCountOverTimeReportResponse()
        {
        }

        public GetDeploymentCountOverTimeReportResponse(
            IReadOnlyCollection<ReportDeploymentCountOverTimeResource> reportDeploymentCountOverTimeResources)
        {
            ReportDeploymentCountOverTimeResources = reportDeploymentCountOverTimeResources;
        }

        [Required]
        public IReadOnlyCollection<ReportDeploymentCountOverTimeResource> ReportDeploymentCountOverTimeResources { get;
            set;
        }
    }
}
