/*
 * Defines the internal form of the user-creation command. It returns the IUser model, takes
 * Identity model objects instead of IdentityResource values, and makes IsActive a required bool
 * instead of an optional nullable one.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class CreateUserInternalCommand : ICommand<CreateUserInternalCommand, IUser>, ISystemScoped
{
    /// <summary>
    /// Protected, so outside code must use the public constructor, which sets all three required
    /// values.
    /// </summary>
    protected CreateUserInternalCommand() { }

    public CreateUserInternalCommand(string username, string displayName, bool isActive)
    {
        Username = username;
        DisplayName = displayName;
        IsActive = isActive;
    }

    [Required(ErrorMessage = "A username must be supplied when registering")]
    public string Username { get; set; }

    [Required(ErrorMessage = "Please enter a Display name.")]
    public string DisplayName { get; set; }

    [Required]
    public bool IsActive { get; set; }

    [Optional] public string? EmailAddress { get; set; }

    [Optional] public string? Password { get; set; }

    [Optional] public Identity[]? Identities { get; set; }

    [Optional] public bool IsService { get; set; }
}
