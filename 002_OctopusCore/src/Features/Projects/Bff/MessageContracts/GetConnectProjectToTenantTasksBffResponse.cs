/*
 * Response carrying the task resources in an array set by the constructor; the private setter
 * stops outside code from replacing the array, but its elements can still change.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.Projects.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

[MessageContract]
public class GetConnectProjectToTenantTasksBffResponse(ConnectProjectToTenantsTaskResource[] tasks)
{
    [Required]
    public ConnectProjectToTenantsTaskResource[] Tasks { get; private set; } = tasks;
}
