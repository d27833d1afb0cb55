/*
 * Reply carrying the project variables read from Git for the requested ref. It has the same shape
 * as the database reply but is a distinct type, the one GetProjectVariableSetInGitRequest names.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Variables.MessageContracts;

[MessageContract]
public class GetProjectVariableSetInGitResponse
{
    protected GetProjectVariableSetInGitResponse()
    {
    }
    
    public GetProjectVariableSetInGitResponse(ProjectVariablesResource variables)
    {
        Variables = variables;
    }

    [Required]
    public ProjectVariablesResource Variables { get; set; } = null!;
}
