/*
 * Returned by the Git route of GetTemplatedProjectParametersRequestHandler: Parameters come from
 * the Platform Hub default branch, while ParameterValues come from the project at the resolved ref
 * and are an empty dictionary when none are stored.
 */
#nullable disable
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
public class GetTemplatedProjectParametersInGitResponse : IResponse
{
    public GetTemplatedProjectParametersInGitResponse(IList<ProjectTemplateParameterResource> parameters, Dictionary<string, PropertyValueResource> parameterValues)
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
    public Dictionary<string, PropertyValueResource> ParameterValues { get; set; }
}
