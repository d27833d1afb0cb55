/*
 * Lists tiny-type conversion directions. The three that involve names are marked Obsolete, so
 * referencing them raises a compiler warning, which leaves IdToSlug and SlugToId as the supported
 * pair.
 */
namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    public enum TinyTypeConversionStrategy
    {
        [Obsolete("Converting between IDs and names is no longer supported. Use IdToSlug or SlugToId instead.")]
        NameToId,
        [Obsolete("Converting between IDs and names is no longer supported. Use IdToSlug or SlugToId instead.")]
        IdToName,
        IdToSlug,
        SlugToId,
        [Obsolete("Converting between IDs and names is no longer supported. Use IdToSlug or SlugToId instead.")]
        NameToSlug,
    }
}
