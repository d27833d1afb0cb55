/*
 * Response for a process template listing: an array of summaries plus three counts. The counts
 * have protected setters, so outside the class hierarchy they are fixed at construction, while the
 * array can still be replaced.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplatesBffResponse : IResponse
{
    public GetProcessTemplatesBffResponse(ProcessTemplateSummary[] processTemplates, int totalResults, int itemsPerPage, int totalNoOfProcessTemplates)
    {
        ProcessTemplates = processTemplates;
        TotalResults = totalResults;
        ItemsPerPage = itemsPerPage;
        TotalNoOfProcessTemplates = totalNoOfProcessTemplates;
    }

    [Required]
    public ProcessTemplateSummary[] ProcessTemplates { get; set; }

    [Required]
    public int TotalResults { get; protected set; }

    [Required]
    public int ItemsPerPage { get; protected set; }

    [Required]
    public int TotalNoOfProcessTemplates { get; protected set; }
}
