/*
 * Defines a system-scoped login command carrying required credentials plus an optional remember-me
 * flag, login state and remote IP address. Its reply gives the user's resource, an expiry TimeSpan
 * and a Guid identification token, all required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class LoginUserCommand : ICommand<LoginUserCommand, LoginUserResponse>, ISystemScoped
{
    protected LoginUserCommand() { }

    public LoginUserCommand(string username, string password)
    {
        Username = username;
        Password = password;
    }

    [Required(ErrorMessage = "Please provide a username.")]
    public string Username { get; set; }

    [Required(ErrorMessage = "Please provide a password.")]
    public string Password { get; set; }

    /// <summary>
    /// A non-nullable bool, so an omitted value reads as false.
    /// </summary>
    [Optional]
    public bool RememberMe { get; set; }

    [Optional]
    public LoginState? State { get; set; }

    /// <summary>
    /// Held as a plain string, with no format check in this type.
    /// </summary>
    [Optional]
    public string? RemoteIpAddress { get; set; }
}

[MessageContract]
public class LoginUserResponse
{
    protected LoginUserResponse() { }

    public LoginUserResponse(Resources.UserResource user, TimeSpan expiry, Guid identificationToken)
    {
        User = user;
        Expiry = expiry;
        IdentificationToken = identificationToken;
    }

    [Required]
    public Resources.UserResource User { get; set; }

    /// <summary>
    /// A duration, not a point in time.
    /// </summary>
    [Required]
    public TimeSpan Expiry { get; set; }

    [Required]
    public Guid IdentificationToken { get; set; }
}
