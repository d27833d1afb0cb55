using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.TagSets;

/// <summary>
/// How the tags of a tag set are chosen (one, many, or free text), by name, compared without
/// regard to case. <see cref="TagSetTypes"/> holds the known types.
/// </summary>
public class TagSetType : CaseInsensitiveStringTinyType
{
    public TagSetType(string value) : base(value)
    {
    }
}

/// <summary>
/// The types a tag set can have.
/// </summary>
public static class TagSetTypes
{
    public static readonly TagSetType MultiSelect = new("MultiSelect");
    public static readonly TagSetType SingleSelect = new("SingleSelect");
    public static readonly TagSetType FreeText = new("FreeText");

    public static readonly TagSetType[] All = [MultiSelect, SingleSelect, FreeText];
}
