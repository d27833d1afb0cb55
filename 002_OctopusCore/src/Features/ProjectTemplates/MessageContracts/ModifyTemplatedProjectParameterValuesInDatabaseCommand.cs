/*
 * Command carrying new parameter values for a templated project stored in the database, identified
 * by space and project, with values held as property value resources keyed by string.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
public class ModifyTemplatedProjectParameterValuesInDatabaseCommand(
    SpaceId spaceId,
    ProjectId projectId,
    Dictionary<string, PropertyValueResource> parameterValues
) :
    ICommand<ModifyTemplatedProjectParameterValuesInDatabaseCommand, ModifyTemplatedProjectParameterValuesInDatabaseResponse>
{
    /// <summary>
    /// This parameterless constructor lets a serializer create an empty instance. All three
    /// properties stay null until they are set, and the Required attributes mark them for
    /// validation.
    /// </summary>
    protected ModifyTemplatedProjectParameterValuesInDatabaseCommand() : this(null!, null!, null!)
    {
    }

    [Required] public SpaceId SpaceId { get; set; } = spaceId;
    [Required] public ProjectId ProjectId { get; set; } = projectId;
    [Required] public Dictionary<string, PropertyValueResource> ParameterValues { get; set; } = parameterValues;
}
