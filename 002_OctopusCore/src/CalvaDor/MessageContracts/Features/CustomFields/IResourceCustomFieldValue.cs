namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// A custom field value carried by an entity or a resource; the id of the chosen value may be
/// missing (free text).
/// </summary>
public interface IResourceCustomFieldValue
{
    CustomFieldValueId? CustomFieldValueId { get; }
}
