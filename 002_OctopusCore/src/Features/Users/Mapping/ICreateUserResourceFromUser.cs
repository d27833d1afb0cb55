/*
 * Maps any IUser implementation onto a user resource.
 */
using Octopus.Core.Resources;
using Octopus.Data.Model.User;

namespace Octopus.Core.Features.Users.Mapping
{
    public interface ICreateUserResourceFromUser
    {
        UserResource Create(IUser source);
    }
}
