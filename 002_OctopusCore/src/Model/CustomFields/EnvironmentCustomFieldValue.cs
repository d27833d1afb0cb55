/*
 * Custom field assignment owned by an environment. It adds its own ID to the base class, builds a
 * display name for INamed from the chosen value's ID, and can produce a deep clone.
 */
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Model.CustomFields;

public class EnvironmentCustomFieldValue : CustomFieldValueBase, IDeepCloneable<EnvironmentCustomFieldValue>, IDocument<EnvironmentCustomFieldValueId>
{
    public EnvironmentCustomFieldValue() {}

    public EnvironmentCustomFieldValue(
        EnvironmentCustomFieldValueId id,
        CustomFieldId customFieldId,
        CustomFieldValueId customFieldValueId,
        string value) :
        base(customFieldId, customFieldValueId, value)
    {
        Id = id;
    }
    public EnvironmentCustomFieldValueId Id { get; private set; }

    string INamed.Name => $"Environment assignment for field set value {CustomFieldValueId}";

    public override string OwnerEntity => "Environment";
    
    /// <summary>
    /// Rebuilds the assignment through the constructor with the same ID, field, value ID and value;
    /// the initializer sets Id to the value the constructor already assigned.
    /// </summary>
    public EnvironmentCustomFieldValue DeepClone() => new(Id, CustomFieldId, CustomFieldValueId, Value)
            {
                Id = this.Id
            };
}
