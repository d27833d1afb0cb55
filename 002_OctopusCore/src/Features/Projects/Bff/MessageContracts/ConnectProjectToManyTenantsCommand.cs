/*
 * Describes a command to connect one project in a space to many tenants, with the wanted links
 * listed in Connections. The ICommand type arguments tie it to ConnectProjectToManyTenantsResponse
 * as its reply.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class ConnectProjectToManyTenantsCommand : ICommand<ConnectProjectToManyTenantsCommand, ConnectProjectToManyTenantsResponse>
{
    /// <summary>
    /// Protected, so outside code must build the command through the full constructor, while
    /// derived types can still use this one.
    /// </summary>
    protected ConnectProjectToManyTenantsCommand()
    {
    }

    /// <summary>
    /// All three values are stored as given; nothing here checks them for null or empty.
    /// </summary>
    public ConnectProjectToManyTenantsCommand(SpaceId spaceId, ProjectId projectId, NewTenantEnvironments[] connections)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Connections = connections;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    [Required]
    public ProjectId ProjectId { get; set; }
    [Required]
    public NewTenantEnvironments[] Connections { get; set; }
}
