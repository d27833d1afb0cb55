/*
 * Returns the parameter set as a ProjectTemplateParameterSetResource for a
 * ModifyProjectTemplateParameterSetCommand. Unlike that command, this type has no Experimental
 * attribute.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class ModifyProjectTemplateParameterSetResponse
{
    protected ModifyProjectTemplateParameterSetResponse()
    {
    }

    public ModifyProjectTemplateParameterSetResponse(ProjectTemplateParameterSetResource parameters)
    {
        Parameters = parameters;
    }

    [Required]
    public ProjectTemplateParameterSetResource Parameters { get; set; }
}
