/*
 * Contracts for the version summary request that needs only a slug, with no space id. Its response
 * wraps the same ProcessTemplateVersionSummary used by the space-scoped request.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

[MessageContract]
public class GetPublishedProcessTemplateVersionSummaryBffRequest : IRequest<GetPublishedProcessTemplateVersionSummaryBffRequest, GetPublishedProcessTemplateVersionSummaryBffResponse>
{
    public GetPublishedProcessTemplateVersionSummaryBffRequest(string slug)
    {
        Slug = slug;
    }

    protected GetPublishedProcessTemplateVersionSummaryBffRequest()
    {
    } // For serialisation

    
    /// <summary>
    /// The only input; the handler matches versions on this slug without any space check.
    /// </summary>
    [Required] public string Slug { get; set; }
}

[MessageContract]
public class GetPublishedProcessTemplateVersionSummaryBffResponse
{
    public GetPublishedProcessTemplateVersionSummaryBffResponse(ProcessTemplateVersionSummary summary)
    {
        ProcessTemplateVersionSummary = summary;
    }

    protected GetPublishedProcessTemplateVersionSummaryBffResponse()
    {
    } // For serialisation

    [Required] public ProcessTemplateVersionSummary ProcessTemplateVersionSummary { get; set; }
}
