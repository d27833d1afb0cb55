// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
using Octopus.Data.Model.User;

namespace Octopus.Data.Storage.User;

/// <summary>
/// Finds users. Look-ups by the program's own user id type live on the program's store, which
/// extends this one.
/// </summary>
public interface IUserStore
{
    IUser GetByUsername(string username);
    IUser[] GetByEmailAddress(string emailAddress);
    IUser[] GetByIdentity(Identity identityToMatch);
    IUser GetByIdentificationToken(Guid identificationToken);
}
