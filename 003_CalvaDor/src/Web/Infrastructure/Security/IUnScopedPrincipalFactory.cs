/*
 * Creates four internal principals, for system admin, system runner, environment viewer and auth
 * processor, none taking arguments.
 */
using Octopus.Core.Model.Users;

namespace CalvaDor.Web.Infrastructure.Security
{
    public interface IUnScopedPrincipalFactory
    {
        IOctopusPrincipalInternal SystemAdmin();
        IOctopusPrincipalInternal SystemRunner();
        IOctopusPrincipalInternal EnvironmentViewer();

        IOctopusPrincipalInternal AuthProcessor();
    }
}
