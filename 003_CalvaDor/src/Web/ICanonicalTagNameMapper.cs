/*
 * Converts between tag ids and canonical tag names.
 */
namespace CalvaDor.Web
{
    public interface ICanonicalTagNameMapper
    {
        string GetTagIdFromCanonicalTagName(string canonicalTagName);
        string GetCanonicalTagNameFromTagId(string tagId);
    }
}
