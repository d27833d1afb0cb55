/*
 * Derives a document id from a name by slugging it, then returns the slug as a string or wraps it
 * in the requested tiny type.
 */
using Octopus.Shared.Util;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence;

public class NameAsIdProvider : IDocumentIdProvider
{
    public TId GetId<TId>(string name) where TId : class
    {
        var slug = SlugGenerator.GenerateSlug(name, _ => false);
        if (typeof(TId) == typeof(string))
            return slug as TId;

        // The as-cast returns null if the created value is not a TId.
        return TinyType<string>.Create(typeof(TId), slug) as TId;
    }
}
