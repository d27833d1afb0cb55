/*
 * Request and response pair for listing the ArgoCD applications behind one gateway in a space. The
 * request adds optional project, environment and tenant id filters, a partial name match, a flag
 * for unannotated applications and optional Skip/Take paging from IOptionalPaginationRequest. The
 * response returns the resources with a TotalCount and an optional FilteredCount.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class ListArgoCDApplicationsRequest : IRequest<ListArgoCDApplicationsRequest, ListArgoCDApplicationsResponse>, IOptionalPaginationRequest, ISpaceScoped
    {
        /// <summary>
        /// Like the environment and tenant filters below, this starts as an empty array, so an
        /// unset filter needs no null check.
        /// </summary>
        [Optional]
        public ProjectId[] ProjectIds { get; set; } = Array.Empty<ProjectId>();

        [Optional]
        public DeploymentEnvironmentId[] EnvironmentIds { get; set; } = Array.Empty<DeploymentEnvironmentId>();

        [Optional]
        public TenantId[] TenantIds { get; set; } = Array.Empty<TenantId>();

        /// <summary>
        /// Serializer
        /// </summary>
        protected ListArgoCDApplicationsRequest()
        {
        }

        public ListArgoCDApplicationsRequest(SpaceId spaceId, ArgoCDGatewayId argoCDGatewayId)
        {
            ArgoCDGatewayId = argoCDGatewayId;
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ArgoCDGatewayId ArgoCDGatewayId { get; set; }
        
        [Optional]
        public string? PartialName { get; set; }
        
        [Optional]
        public bool HideUnannotated { get; set; }

        #region IOptionalPaginationRequest
        /// <summary>
        /// Skip is nullable so that leaving it unset can be told apart from zero. Its range rules
        /// come from the pagination validator attributes rather than from code in this class.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        /// <summary>
        /// Take is nullable for the same reason as Skip, so an omitted Take is not treated as zero.
        /// </summary>
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; } 
        #endregion
    }

    [MessageContract]
    public class ListArgoCDApplicationsResponse
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected ListArgoCDApplicationsResponse()
        {
        }

        /// <summary>
        /// The two-argument form chains to the three-argument one with FilteredCount set to null.
        /// For example, (items, 40) gives TotalCount 40 and FilteredCount null.
        /// </summary>
        public ListArgoCDApplicationsResponse(ArgoCDApplicationResource[] resources, int totalCount) : this(resources, totalCount, null)
        {
       
        }

        public ListArgoCDApplicationsResponse(ArgoCDApplicationResource[] resources, int totalCount, int? filteredCount)
        {
            Resources = resources;
            TotalCount = totalCount;
            FilteredCount = filteredCount;
        }

        [Required]
        public ArgoCDApplicationResource[] Resources { get; set; } = null!;

        [Required]
        public int TotalCount { get; set; }
        
        [Optional]
        public int? FilteredCount { get; set; }

    }
}
