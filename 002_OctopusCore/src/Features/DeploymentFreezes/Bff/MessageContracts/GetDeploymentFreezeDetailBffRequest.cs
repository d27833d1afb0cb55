/*
 * Carries the identifier of one deployment freeze and an optional project identifier as a request
 * message. Its reply type, GetDeploymentFreezeDetailBffResponse, is bound through the IRequest
 * type arguments.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts
{
    [MessageContract]
    [Experimental]
    public class GetDeploymentFreezeDetailBffRequest : IRequest<GetDeploymentFreezeDetailBffRequest, GetDeploymentFreezeDetailBffResponse>
    {
        [Required] public DeploymentFreezeId DeploymentFreezeId { get; set; }

        [Optional] public string? ProjectId { get; set; }

        /// <summary>
        /// Both values are stored exactly as passed. A null projectId leaves ProjectId null, and
        /// the freeze id is not checked here.
        /// </summary>
        public GetDeploymentFreezeDetailBffRequest(DeploymentFreezeId deploymentFreezeId, string? projectId)
        {
            DeploymentFreezeId = deploymentFreezeId;
            ProjectId = projectId;
        }
    }
}
