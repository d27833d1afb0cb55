using System.Linq;
using Octopus.Core.Model.TagSets;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets;

public static class TagSetQueryableExtensionMethods
{
    /// <summary>
    /// Leaves out tag sets whose only scope is Target; a tag set that also has another scope stays.
    /// </summary>
    public static IQueryable<TagSet> ExcludeTargetOnlyTagSets(this IQueryable<TagSet> query)
    {
        return query.Where(ts => !ts.Scopes.Contains(TagSetScopes.Target) || ts.Scopes.Count > 1);
    }
}
