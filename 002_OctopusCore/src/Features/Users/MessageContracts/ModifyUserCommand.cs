/*
 * Defines a system-scoped command carrying a user's new name, display name and active state, keyed
 * by a required UserId, with email, password and identity resources optional. Unlike
 * CreateUserCommand, it has no service-account flag, and IsActive is a required non-nullable bool.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class ModifyUserCommand : ICommand<ModifyUserCommand, ModifyUserResponse>, ISystemScoped
{
    protected ModifyUserCommand() { }

    public ModifyUserCommand(UserId id, string username, string displayName, bool isActive)
    {
        Id = id;
        Username = username;
        DisplayName = displayName;
        IsActive = isActive;
    }

    [Required]
    public UserId Id { get; set; }

    [Required(ErrorMessage = "A username must be supplied when registering")]
    public string Username { get; set; }

    [Required(ErrorMessage = "Please enter a Display name.")]
    public string DisplayName { get; set; }

    [Required]
    public bool IsActive { get; set; }

    [Optional] public string? EmailAddress { get; set; }

    [Optional] public string? Password { get; set; }

    [Optional] public IdentityResource[]? Identities { get; set; }
}
