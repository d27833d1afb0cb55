/*
 * Response holding the array of process template versions returned for a
 * GetProcessTemplateVersionsBffRequest. It has no parameterless constructor, so it is built
 * through the public one.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateVersionsBffResponse : IResponse
{
    public GetProcessTemplateVersionsBffResponse(ProcessTemplateVersionResource[] processTemplateVersions)
    {
        ProcessTemplateVersions = processTemplateVersions;
    }

    [Required]
    public ProcessTemplateVersionResource[] ProcessTemplateVersions { get; set; }
}
