/*
 * Defines a system-scoped self-registration command. It requires an invitation code, username,
 * display name and password, and takes email and identity resources as optional. Its reply gives
 * the registered user's resource, an expiry TimeSpan and a Guid identification token, matching
 * LoginUserResponse field for field.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class RegisterUserCommand : ICommand<RegisterUserCommand, RegisterUserResponse>, ISystemScoped
{
    protected RegisterUserCommand() { }

    public RegisterUserCommand(string invitationCode, string username, string displayName, string password)
    {
        InvitationCode = invitationCode;
        Username = username;
        DisplayName = displayName;
        Password = password;
    }

    [Required(ErrorMessage = "Sorry, you will need to provide an invitation code in order to register. Please request an invitation code from your Octopus Administrator.")]
    public string InvitationCode { get; set; }

    [Required(ErrorMessage = "A username must be supplied when registering")]
    public string Username { get; set; }

    [Required(ErrorMessage = "Please enter a Display name.")]
    public string DisplayName { get; set; }

    [Optional] public string? EmailAddress { get; set; }

    /// <summary>
    /// Required here, unlike CreateUserCommand and the modify commands, where Password is optional.
    /// </summary>
    [Required(ErrorMessage = "A password must be supplied when registering")]
    public string  Password { get; set; }

    [Optional] public IdentityResource[]? Identities { get; set; }
}

[MessageContract]
public class RegisterUserResponse
{
    protected RegisterUserResponse() { }

    /// <summary>
    /// All three reply values come in through this constructor, because the parameterless one is
    /// protected.
    /// </summary>
    public RegisterUserResponse(Resources.UserResource user, TimeSpan expiry, Guid identificationToken)
    {
        User = user;
        Expiry = expiry;
        IdentificationToken = identificationToken;
    }

    [Required]
    public Resources.UserResource User { get; set; }

    [Required]
    public TimeSpan Expiry { get; set; }

    [Required]
    public Guid IdentificationToken { get; set; }
}
