/*
 * Converts between canonical tag names and tag ids, and checks whether a tag exists.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Tags;

[SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "This service is a part of the API for Extensions.")]
public interface ICanonicalTagNameMapper
{
    /// <summary>
    /// Declared nullable, unlike the reverse mapping below, so callers must handle a missing id.
    /// </summary>
    string? GetTagIdFromCanonicalTagName(string canonicalTagName);
    string GetCanonicalTagNameFromTagId(string canonicalTagId);
    bool TagExists(TagCanonicalId canonicalIdOrName);
}
