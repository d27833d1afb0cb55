/*
 * Supplies the tag and action name mappers used during mapping.
 */
namespace CalvaDor.Web
{
    public interface IResourceMappingContext
    {
        ICanonicalTagNameMapper CanonicalTagNameMapper { get; }
        ICanonicalActionNameMapper CanonicalActionNameMapper { get; }
    }
}
