/*
 * Reply to ModifyProjectTemplateVariableSetCommand, which names this type as its response. It
 * holds the resulting ProjectTemplateVariableSetResource, passed in through its single
 * constructor.
 */
#nullable enable
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class ModifyProjectTemplateVariableSetResponse
{
    public ModifyProjectTemplateVariableSetResponse(ProjectTemplateVariableSetResource variables)
    {
        Variables = variables;
    }
    
    public ProjectTemplateVariableSetResource Variables { get; set; } = null!;
}
