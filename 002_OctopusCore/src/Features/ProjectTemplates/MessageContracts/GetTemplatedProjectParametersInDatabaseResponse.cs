/*
 * Returned by the database route of GetTemplatedProjectParametersRequestHandler with the
 * template's parameter definitions, read at the Platform Hub default branch, and the project's
 * saved values; ParameterValues is an empty dictionary, not null, when the project has no saved
 * values.
 */
#nullable disable
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
public class GetTemplatedProjectParametersInDatabaseResponse : IResponse
{
    public GetTemplatedProjectParametersInDatabaseResponse(IList<ProjectTemplateParameterResource> parameters, Dictionary<string, PropertyValueResource> parameterValues)
    {
        Parameters = parameters;
        ParameterValues = parameterValues;
    }

    protected GetTemplatedProjectParametersInDatabaseResponse()
    {
    }

    [Required]
    public IList<ProjectTemplateParameterResource> Parameters { get; set; }
    [Required]
    public Dictionary<string, PropertyValueResource> ParameterValues { get; set; }
}
