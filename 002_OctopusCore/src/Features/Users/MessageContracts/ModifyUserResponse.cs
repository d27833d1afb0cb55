/*
 * Defines the reply to ModifyUserCommand, holding a user's UserResource, which the public
 * constructor requires.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class ModifyUserResponse
{
    protected ModifyUserResponse() { }

    public ModifyUserResponse(Resources.UserResource user)
    {
        User = user;
    }

    [Required]
    public Resources.UserResource User { get; set; }
}
