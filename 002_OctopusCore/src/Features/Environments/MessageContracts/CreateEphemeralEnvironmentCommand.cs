/*
 * Requests an ephemeral environment for one project in a space, answered by
 * CreateEphemeralEnvironmentResponse with only the new id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class CreateEphemeralEnvironmentCommand : ICommand<CreateEphemeralEnvironmentCommand, CreateEphemeralEnvironmentResponse>, ISpaceScoped
{
    /// <summary>
    /// Takes all three required values at once, so an instance built this way has every Required
    /// property assigned.
    /// </summary>
    public CreateEphemeralEnvironmentCommand(
        SpaceId spaceId,
        ProjectId projectId,
        string environmentName)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        EnvironmentName = environmentName;
    }

    protected CreateEphemeralEnvironmentCommand()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    /// <summary>
    /// A plain string with no length or format attributes, unlike Name on CreateEnvironmentCommand.
    /// </summary>
    [Required]
    public string EnvironmentName { get; set; }
}
