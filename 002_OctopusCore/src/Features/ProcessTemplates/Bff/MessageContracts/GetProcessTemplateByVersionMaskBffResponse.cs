/*
 * Response returning a process template together with a version string. Both properties are
 * required and are set by the public constructor, while the protected one is left for serializers.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateByVersionMaskBffResponse : IResponse
{
    public GetProcessTemplateByVersionMaskBffResponse(ProcessTemplateResource processTemplate, string processTemplateVersion)
    {
        ProcessTemplate = processTemplate;
        ProcessTemplateVersion = processTemplateVersion;
    }

    //Needed for serialization and deserialization
    protected GetProcessTemplateByVersionMaskBffResponse()
    {
    }
    [Required]
    public ProcessTemplateResource ProcessTemplate { get; set; }
    [Required]
    public string ProcessTemplateVersion { get; set; }
}
