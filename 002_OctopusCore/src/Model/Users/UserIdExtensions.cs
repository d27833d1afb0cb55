using Octopus.Data.Model;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Users;

/// <summary>
/// The data library's user interface cannot name this program's user id type, so the id is read
/// through the document interface the program's user class implements.
/// </summary>
public static class UserIdExtensions
{
    extension(IUser user)
    {
        public UserId Id => ((IId<UserId>)user).Id;
    }
}
