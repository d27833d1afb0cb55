using System.Collections.Generic;

namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// An entity or resource that carries custom field values, so it can be filtered by them.
/// </summary>
public interface ICanHaveCustomFields<out TCustomField> where TCustomField : IResourceCustomFieldValue
{
    IEnumerable<TCustomField> CustomFields { get; }
}
