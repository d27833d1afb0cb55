/*
 * Request and response pair for listing ArgoCD instance summaries in a space, optionally narrowed
 * by environment ids, an exact name or a partial name. The response returns the summary rows plus
 * a separate TotalCount supplied by the constructor's caller. Nothing checks that TotalCount
 * equals the array length.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class GetArgoCDInstanceSummariesRequest : IRequest<GetArgoCDInstanceSummariesRequest, GetArgoCDInstanceSummariesResponse>, ISpaceScoped
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected GetArgoCDInstanceSummariesRequest()
        {
        }

        public GetArgoCDInstanceSummariesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Defaults to an empty array rather than null, so a filter that was never set can still be
        /// enumerated.
        /// </summary>
        [Optional]
        public DeploymentEnvironmentId[] EnvironmentIds { get; set; } = Array.Empty<DeploymentEnvironmentId>();

        [Optional] 
        public string? Name { get; set; }
        
        [Optional] 
        public string? PartialName { get; set; }
    }

    [MessageContract]
    public class GetArgoCDInstanceSummariesResponse
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected GetArgoCDInstanceSummariesResponse()
        {
        }
        
        public GetArgoCDInstanceSummariesResponse(ArgoCDInstanceSummaryResource[] resources, int totalCount)
        {
            Resources = resources;
            TotalCount = totalCount;
        }

        [Required]
        public int TotalCount { get; set; }

        /// <summary>
        /// Also defaults to an empty array, so even an instance from the parameterless constructor
        /// never exposes a null Resources.
        /// </summary>
        [Required]
        public ArgoCDInstanceSummaryResource[] Resources { get; set; } = Array.Empty<ArgoCDInstanceSummaryResource>();
    }
}
