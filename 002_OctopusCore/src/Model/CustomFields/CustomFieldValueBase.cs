/*
 * Shared base for a custom field assignment on some owner entity. It records the field, the chosen
 * value's ID and a free-text value, and each subclass names its owner through OwnerEntity.
 */
using System.Linq;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Model.CustomFields;

public abstract class CustomFieldValueBase : IResourceCustomFieldValue
{
    protected CustomFieldValueBase() {}

    protected CustomFieldValueBase(
        CustomFieldId customFieldId,
        CustomFieldValueId customFieldValueId,
        string value)
    {
        CustomFieldId = customFieldId;
        CustomFieldValueId = customFieldValueId;
        Value = value;
    }

    public CustomFieldId CustomFieldId { get; private set; }
    public string Value { get; private set; }
    public CustomFieldValueId CustomFieldValueId { get; private set; }

    public abstract string OwnerEntity { get; }
    
    public virtual string FieldValue(CustomField customField)
    {
        // A FreeText field returns the stored Value. Any other type looks up CustomFieldValueId in
        // the field's Values and returns that entry's Name, or an empty string when no entry
        // matches.
        var fieldValue = customField.Type == CustomFieldTypes.FreeText
            ? Value
            : customField.Values.FirstOrDefault(x => x.Id == CustomFieldValueId)?.Name;
        return fieldValue ?? string.Empty;
    }
}
