/*
 * Experimental, space-scoped command that replaces the parameter values of a Git-stored templated
 * project. The handler runs the Git-storage guard on the project and resolves GitRef against it.
 * It then applies the same rewrite of the value set as the database command.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class ModifyTemplatedProjectParameterValuesInGitCommand : ICommand<ModifyTemplatedProjectParameterValuesInGitCommand, ModifyTemplatedProjectParameterValuesInGitResponse>, ISpaceScoped
{
    protected ModifyTemplatedProjectParameterValuesInGitCommand()
    {
    }

    public ModifyTemplatedProjectParameterValuesInGitCommand(
        SpaceId spaceId,
        ProjectId projectId,
        GitUnknownRef gitRef,
        Dictionary<string, CalvaDor.MessageContracts.PropertyValueResource> parameterValues)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
        ParameterValues = parameterValues;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    /// <summary>
    /// The handler resolves this ref before building the storage identifier, so values are written
    /// under the resolved form rather than the value as sent.
    /// </summary>
    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Required]
    public Dictionary<string, CalvaDor.MessageContracts.PropertyValueResource> ParameterValues { get; set; }
}
