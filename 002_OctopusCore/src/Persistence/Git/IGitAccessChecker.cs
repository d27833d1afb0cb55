using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Persistence.Git;

/// <summary>
/// The access checker Git document stores are given; it is registered apart from the database
/// ones so a Git store gets the Git implementation, which reuses the database rules.
/// </summary>
public interface IGitAccessChecker<TDocument> : IAccessChecker<TDocument> where TDocument : class
{
}
