using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions;

/// <summary>
/// The builder a system document definition starts from: it may add restrictions through the
/// options, or pick one of the ready-made choices.
/// </summary>
public interface ISystemRestrictionBuilder<TDocument, TKey> : ISystemRestrictionBuilderOptions<TDocument, TKey>, ISystemRestrictionBuilderNone
    where TDocument : class, IId<TKey>
{
}
