/*
 * Response returning the version resource produced by publishing. It has no parameterless
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class PublishProcessTemplateBffResponse : IResponse
{
    [Required]
    public ProcessTemplateVersionResource Resource { get; set; }

    public PublishProcessTemplateBffResponse(ProcessTemplateVersionResource resource)
    {
        Resource = resource;
    }
}
