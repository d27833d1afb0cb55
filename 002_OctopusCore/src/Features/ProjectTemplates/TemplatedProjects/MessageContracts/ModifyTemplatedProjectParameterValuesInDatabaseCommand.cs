/*
 * Experimental, space-scoped command that replaces the parameter values of a database-stored
 * templated project. The handler in this document loads the project, refuses it unless it passes
 * the database-storage guard, and rewrites the stored value set from ParameterValues.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class ModifyTemplatedProjectParameterValuesInDatabaseCommand : ICommand<ModifyTemplatedProjectParameterValuesInDatabaseCommand, ModifyTemplatedProjectParameterValuesInDatabaseResponse>, ISpaceScoped
{
    protected ModifyTemplatedProjectParameterValuesInDatabaseCommand()
    {
    }

    public ModifyTemplatedProjectParameterValuesInDatabaseCommand(
        SpaceId spaceId,
        ProjectId projectId,
        Dictionary<string, CalvaDor.MessageContracts.PropertyValueResource> parameterValues)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        ParameterValues = parameterValues;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    /// <summary>
    /// Keys are parameter names. The handler keeps sensitive entries whatever their name, but drops
    /// non-sensitive names the template does not define.
    /// </summary>
    [Required]
    public Dictionary<string, CalvaDor.MessageContracts.PropertyValueResource> ParameterValues { get; set; }
}
