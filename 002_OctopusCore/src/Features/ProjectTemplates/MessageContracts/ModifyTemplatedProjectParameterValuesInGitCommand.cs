/*
 * Git-route counterpart of the database command, carrying the same space, project and parameter
 * values plus an unresolved Git ref naming where the change applies.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
public class ModifyTemplatedProjectParameterValuesInGitCommand(
    SpaceId spaceId,
    ProjectId projectId,
    GitUnknownRef gitRef,
    Dictionary<string, PropertyValueResource> parameterValues
) :
    ICommand<ModifyTemplatedProjectParameterValuesInGitCommand, ModifyTemplatedProjectParameterValuesInGitResponse>
{
    /// <summary>
    /// Chains four nulls so that a serializer can build an empty instance and then set all four
    /// required properties.
    /// </summary>
    protected ModifyTemplatedProjectParameterValuesInGitCommand() : this(null!, null!, null!, null!)
    {
    }

    [Required] public SpaceId SpaceId { get; set; } = spaceId;
    [Required] public ProjectId ProjectId { get; set; } = projectId;
    [Required] public GitUnknownRef GitRef { get; set; } = gitRef;
    [Required] public Dictionary<string, PropertyValueResource> ParameterValues { get; set; } = parameterValues;
}
