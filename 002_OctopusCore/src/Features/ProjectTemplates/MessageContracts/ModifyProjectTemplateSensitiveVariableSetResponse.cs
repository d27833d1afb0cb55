/*
 * Reply to ModifyProjectTemplateSensitiveVariableSetCommand, which names this type as its
 * response. It wraps one ProjectTemplateVariableSetResource that is set by its only constructor.
 */
#nullable enable
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class ModifyProjectTemplateSensitiveVariableSetResponse
{
    public ModifyProjectTemplateSensitiveVariableSetResponse(ProjectTemplateVariableSetResource variables)
    {
        Variables = variables;
    }
    
    public ProjectTemplateVariableSetResource Variables { get; set; } = null!;
}
