/*
 * Experimental reply to the database modify command. It carries the value set as saved after the
 * update, which the handler builds from the stored TemplatedProjectValues through
 * ToTemplatedProjectParameterValuesResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.ProjectTemplates.TemplatedProjects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class ModifyTemplatedProjectParameterValuesInDatabaseResponse
{
    public ModifyTemplatedProjectParameterValuesInDatabaseResponse(TemplatedProjectParameterValuesResource parameterValues)
    {
        ParameterValues = parameterValues;
    }

    protected ModifyTemplatedProjectParameterValuesInDatabaseResponse()
    {
    }

    [Required]
    public TemplatedProjectParameterValuesResource ParameterValues { get; set; }
}
