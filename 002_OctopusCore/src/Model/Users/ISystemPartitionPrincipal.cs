/*
 * The system form of a principal, which checks one system permission and returns an authorisation
 * result.
 */
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Model.Users;

public interface ISystemPartitionPrincipal : ISinglePartitionPrincipal, IRootPrincipal
{
    AuthorizationResult HasSystemPermission(Permission permission);
}
