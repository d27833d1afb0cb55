/*
 * Custom field assignment owned by a tenant. It adds its own ID to the base class, builds a
 * display name for INamed from the chosen value's ID, and can produce a deep clone.
 */
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Model.CustomFields;

public class TenantCustomFieldValue : CustomFieldValueBase, IDeepCloneable<TenantCustomFieldValue>, IDocument<TenantCustomFieldValueId>
{
    public TenantCustomFieldValue() {}

    public TenantCustomFieldValue(
        TenantCustomFieldValueId id,
        CustomFieldId customFieldId,
        CustomFieldValueId customFieldValueId,
        string value) :
        base(customFieldId, customFieldValueId, value)
    {
        Id = id;
    }
    /// <summary>
    /// Unlike the environment assignment, this Id has a public setter.
    /// </summary>
    public TenantCustomFieldValueId Id { get; set; }

    string INamed.Name => $"Tenant assignment for field set value {CustomFieldValueId}";

    public override string OwnerEntity => "Tenant";
    
    public TenantCustomFieldValue DeepClone() => new(Id, CustomFieldId, CustomFieldValueId, Value)
    {
        Id = this.Id
    };
}
