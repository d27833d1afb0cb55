using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.Environments.Settings.MessageContracts;

/// <summary>
/// One custom field value chosen for an environment (BaseEnvironmentV2Resource.CustomFields), so
/// environment resources can be filtered by custom field value.
/// </summary>
public class CustomFieldValueSelectionResource : IResourceCustomFieldValue
{
    public CustomFieldValueId? CustomFieldValueId { get; set; }
}
