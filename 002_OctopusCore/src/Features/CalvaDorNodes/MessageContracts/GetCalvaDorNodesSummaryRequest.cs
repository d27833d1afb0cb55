/*
 * Defines a request with no fields for the cluster summary and a response carrying the summary
 * resource as a required value.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

[MessageContract]
public class GetCalvaDorNodesSummaryRequest : IRequest<GetCalvaDorNodesSummaryRequest, GetCalvaDorNodesSummaryResponse>, ISystemScoped
{
}

[MessageContract]
public class GetCalvaDorNodesSummaryResponse
{
    protected GetCalvaDorNodesSummaryResponse() { }

    /// <summary>
    /// The parameter holds the whole cluster summary, not one node's.
    /// </summary>
    public GetCalvaDorNodesSummaryResponse(CalvaDorClusterSummaryResource calvaDorNodeSummaryResource)
    {
        CalvaDorNodeSummaryResource = calvaDorNodeSummaryResource;
    }

    [Required]
    public CalvaDorClusterSummaryResource CalvaDorNodeSummaryResource { get; set; } = null!;
}
