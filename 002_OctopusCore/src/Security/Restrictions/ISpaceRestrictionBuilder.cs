using Octopus.Core.Model;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions;

/// <summary>
/// The builder a space document definition starts from: it may add restrictions through the
/// options, or choose none.
/// </summary>
public interface ISpaceRestrictionBuilder<TDocument, TKey> : ISpaceRestrictionBuilderOptions<TDocument, TKey>, ISpaceRestrictionBuilderNone
    where TDocument : class, IId<TKey>, IMayHaveSpace
{
}
