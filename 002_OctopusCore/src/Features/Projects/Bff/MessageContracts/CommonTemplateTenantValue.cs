/*
 * Holds one tenant's value for one common template as an immutable object. The constructor sets
 * each get-only property once. The static Create factory passes its eight arguments through
 * unchanged, in the same order.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

/// <summary>
/// Implements IHaveTemplateValue, as ProjectTemplateTenantValue does, so code written against that
/// interface can handle both types alike.
/// </summary>
public class CommonTemplateTenantValue : IHaveTemplateValue
{
    public CommonTemplateTenantValue(
        string templateId,
        TenantId tenantId,
        string tenantName,
        string tenantLogoLink,
        bool tenantIsDisabled,
        PropertyValueResource value,
        string valueStatus,
        string id)
    {
        TemplateId = templateId;
        TenantId = tenantId;
        TenantName = tenantName;
        TenantLogoLink = tenantLogoLink;
        TenantIsDisabled = tenantIsDisabled;
        Value = value;
        ValueStatus = valueStatus;
        Id = id;
    }

    public string TemplateId { get; }

    public TenantId TenantId { get; }

    public string TenantName { get; }

    public string TenantLogoLink { get; }

    public bool TenantIsDisabled { get; }

    public PropertyValueResource Value { get; }

    public string ValueStatus { get; }

    /// <summary>
    /// Id is a separate value from TemplateId and TenantId and comes in as the last constructor
    /// argument.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Create adds no checks or defaults, so a null or empty argument ends up in the property
    /// exactly as given.
    /// </summary>
    public static CommonTemplateTenantValue Create(string templateId,
        TenantId tenantId,
        string tenantName,
        string tenantLogoLink,
        bool tenantIsDisabled,
        PropertyValueResource value,
        string valueStatus,
        string id)
    {
        return new CommonTemplateTenantValue(
            templateId,
            tenantId,
            tenantName,
            tenantLogoLink,
            tenantIsDisabled,
            value,
            valueStatus,
            id);
    }
}
