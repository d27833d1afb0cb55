/*
 * Experimental reply to the Git modify command, carrying the value set as saved for the resolved
 * Git reference. The handler builds it from the stored TemplatedProjectValues.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates.TemplatedProjects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class ModifyTemplatedProjectParameterValuesInGitResponse
{
    public ModifyTemplatedProjectParameterValuesInGitResponse(TemplatedProjectParameterValuesResource parameterValues)
    {
        ParameterValues = parameterValues;
    }

    protected ModifyTemplatedProjectParameterValuesInGitResponse()
    {
    }

    [Required]
    public TemplatedProjectParameterValuesResource ParameterValues { get; set; }
}
