/*
 * Defines a system-scoped logout command that carries the caller's IOctopusPrincipal itself rather
 * than a user id, and an empty reply type with no fields.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class LogoutUserCommand : ICommand<LogoutUserCommand, LogoutUserResponse>, ISystemScoped
{
    protected LogoutUserCommand() { }

    public LogoutUserCommand(IOctopusPrincipal octopusPrincipal)
    {
        OctopusPrincipal = octopusPrincipal;
    }

    [Required]
    public IOctopusPrincipal OctopusPrincipal { get; set; }
}

[MessageContract]
public class LogoutUserResponse { }
