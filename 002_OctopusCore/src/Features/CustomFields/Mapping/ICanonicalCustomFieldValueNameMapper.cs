namespace Octopus.Core.Features.CustomFields.Mapping;

/// <summary>
/// Translates custom field values between canonical names ("FieldName/ValueName") and canonical ids.
/// </summary>
public interface ICanonicalCustomFieldValueNameMapper
{
    string? GetCustomFieldValueIdFromCanonicalCustomFieldValueName(string canonicalCustomFieldValueName);
    string? GetCanonicalCustomFieldValueNameFromCustomFieldValueId(string? canonicalCustomFieldValueId);
}
