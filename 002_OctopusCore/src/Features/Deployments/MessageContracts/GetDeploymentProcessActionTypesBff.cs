/*
 * Defines a space-scoped request for the action types of one deployment process, identified by a
 * plain string id. Its reply lists those action types as strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Deployments.MessageContracts
{
    [MessageContract]
    [Experimental]
    public class GetDeploymentProcessActionTypesBffRequest : IRequest<GetDeploymentProcessActionTypesBffRequest, GetDeploymentProcessActionTypesBffResponse>
    {
        protected GetDeploymentProcessActionTypesBffRequest()
        {
        }

        public GetDeploymentProcessActionTypesBffRequest(SpaceId spaceId, string deploymentProcessId)
        {
            SpaceId = spaceId;
            DeploymentProcessId = deploymentProcessId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public string DeploymentProcessId { get; set; }
    }

    [MessageContract]
    [Experimental]
    public class GetDeploymentProcessActionTypesBffResponse
    {
        /// <summary>
        /// Starts ActionTypes as an empty array, so an instance built this way never holds null
        /// there; the public constructor stores whatever array it receives.
        /// </summary>
        protected GetDeploymentProcessActionTypesBffResponse()
        {
            ActionTypes = Array.Empty<string>();
        }

        public GetDeploymentProcessActionTypesBffResponse(string[] actionTypes)
        {
            ActionTypes = actionTypes;
        }

        [Required]
        public string[] ActionTypes { get; set; }
    }
}
