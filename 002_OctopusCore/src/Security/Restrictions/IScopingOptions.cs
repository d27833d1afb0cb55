using Octopus.Core.Model;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions
{
    /// <summary>
    /// The scoping choices a restriction definition is offered: the scope calls of IScopeTo, handed to the
    /// definition by the builder that collects them.
    /// </summary>
    public interface IScopingOptions<TDocument, TKey> : IScopeTo<TDocument, TKey>
        where TDocument : class, IId<TKey>, IMayHaveSpace
    {
    }
}
