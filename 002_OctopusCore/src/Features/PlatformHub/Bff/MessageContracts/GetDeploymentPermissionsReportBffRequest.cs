/*
 * Message contract that carries the environment IDs for the grouped deployment-permissions report;
 * its reply type is GetDeploymentPermissionsReportBffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.PlatformHub.Bff.MessageContracts
{
    [MessageContract]
    public class GetDeploymentPermissionsReportBffRequest:
        IRequest<GetDeploymentPermissionsReportBffRequest, GetDeploymentPermissionsReportBffResponse>, IRequestMessageContract
    {
        /// <summary>
        /// The constructor has no SetsRequiredMembers attribute, so the required modifier still
        /// makes callers assign EnvironmentIds in an object initializer.
        /// </summary>
        public GetDeploymentPermissionsReportBffRequest(string[] environmentIds)
        {
            EnvironmentIds = environmentIds;
        }

        /// <summary>
        /// From these environments
        /// </summary>
        [Required]
        public required string[] EnvironmentIds { get; set; }
    }
}
