/*
 * Experimental reply for the database-stored case, listing a templated project's parameter
 * definitions beside a map of values keyed by string. Both collections are required. The public
 * constructor stores the passed collection references without copying them, so later changes to
 * those collections show through.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetTemplatedProjectParametersInDatabaseResponse
{
    public GetTemplatedProjectParametersInDatabaseResponse(IList<ProjectTemplateParameterResource> parameters, Dictionary<string, CalvaDor.MessageContracts.PropertyValueResource> parameterValues)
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
    public Dictionary<string, CalvaDor.MessageContracts.PropertyValueResource> ParameterValues { get; set; }
}
