/*
 * Experimental reply for the Git-stored case, listing the template's parameter definitions beside
 * a string-keyed map of values. Both are required and have the same types as the database reply.
 * The constructor keeps the passed collection references as they are, without copying them.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetTemplatedProjectParametersInGitResponse
{
    public GetTemplatedProjectParametersInGitResponse(IList<ProjectTemplateParameterResource> parameters, Dictionary<string, CalvaDor.MessageContracts.PropertyValueResource> parameterValues)
    {
        Parameters = parameters;
        ParameterValues = parameterValues;
    }

    protected GetTemplatedProjectParametersInGitResponse()
    {
    }

    [Required]
    public IList<ProjectTemplateParameterResource> Parameters { get; set; }

    [Required]
    public Dictionary<string, CalvaDor.MessageContracts.PropertyValueResource> ParameterValues { get; set; }
}
