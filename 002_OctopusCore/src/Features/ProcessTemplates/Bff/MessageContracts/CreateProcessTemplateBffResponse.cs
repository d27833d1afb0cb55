/*
 * Response that wraps the created template in a required ProcessTemplateResource, set from the
 * constructor argument.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class CreateProcessTemplateBffResponse(ProcessTemplateResource resource) : IResponse
{
    [Required]
    public ProcessTemplateResource Resource { get; set; } = resource;
}
