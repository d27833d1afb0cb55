/*
 * Defines the internal modify command, which returns the IUser model, holds Identity model objects
 * rather than resources, and is not system-scoped. FromExistingUser copies a loaded user's id,
 * names, active state, email and identities into a new command and leaves Password unset.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class ModifyUserInternalCommand : ICommand<ModifyUserInternalCommand, IUser>
{
    protected ModifyUserInternalCommand()
    {
    }

    public static ModifyUserInternalCommand FromExistingUser(IUser user)
    {
        // DisplayName is never null here, because a null result from NullIfNullOrWhitespace falls
        // back to string.Empty. Identities is copied into a new array, so resizing or replacing
        // entries in the command's array leaves the user's own collection as it was.
        return new ModifyUserInternalCommand(user.Id, user.Username, user.DisplayName.NullIfNullOrWhitespace() ?? string.Empty, user.IsActive)
        {
            EmailAddress = user.EmailAddress,
            Identities = user.Identities.ToArray()
        };
    }

    public ModifyUserInternalCommand(UserId id, string username, string displayName, bool isActive) : this()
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

    [Optional] public Identity[]? Identities { get; set; }
}
