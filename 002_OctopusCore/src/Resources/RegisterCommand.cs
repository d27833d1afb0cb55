/*
 * Adds a writeable invitation code string to the fields a user resource already has.
 */
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources
{
    public class RegisterCommand : UserResource
    {
        [Writeable]public string InvitationCode { get; set; }
    }
}
