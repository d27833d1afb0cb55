/*
 * Defines the system-scoped command for creating a user, answered with a UserResource. Username
 * and DisplayName come in through the constructor and are Required, and every other field is
 * optional.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class CreateUserCommand : ICommand<CreateUserCommand, Resources.UserResource>, ISystemScoped
{
    public CreateUserCommand(string username, string displayName)
    {
        Username = username;
        DisplayName = displayName;
    }

    [Required(ErrorMessage = "A username must be supplied when registering")]
    public string Username { get; set; }

    [Required(ErrorMessage = "Please enter a Display name.")]
    public string DisplayName { get; set; }

    /// <summary>
    /// Nullable, so a sender may leave the active state unset instead of choosing false.
    /// </summary>
    [Optional] public bool? IsActive { get; set; }
    [Optional] public string? EmailAddress { get; set; }
    [Optional] public string? Password { get; set; }
    [Optional] public IdentityResource[]? Identities { get; set; }
    [Optional] public bool IsService { get; set; }
}
