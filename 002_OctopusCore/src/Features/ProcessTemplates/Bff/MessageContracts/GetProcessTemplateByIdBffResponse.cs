/*
 * Response message carrying one process template resource. The public constructor sets it, while
 * the protected parameterless one lets serializers fill the required property through its setter.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateByIdBffResponse : IResponse
{
    public GetProcessTemplateByIdBffResponse(ProcessTemplateResource processTemplate)
    {
        ProcessTemplate = processTemplate;
    }
    //Needed for serialization and deserialization
    protected GetProcessTemplateByIdBffResponse()
    {
    }

    [Required]
    public ProcessTemplateResource ProcessTemplate { get; set; }
}
