/*
 * Holds one tenant's value for one project template in one environment, built by a primary
 * constructor into nine get-only properties. It implements IHaveTemplateValue and shares the
 * tenant fields of CommonTemplateTenantValue. Unlike that type, it adds the environment fields and
 * has no Id or Create factory.
 */
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

public class ProjectTemplateTenantValue(
    string templateId,
    TenantId tenantId,
    string tenantName,
    string tenantLogoLink,
    bool tenantIsDisabled,
    DeploymentEnvironmentId environmentId,
    string environmentName,
    PropertyValueResource value,
    string valueStatus) : IHaveTemplateValue
{
    public string TemplateId { get; } = templateId;

    public TenantId TenantId { get; } = tenantId;

    public string TenantName { get; } = tenantName;

    public string TenantLogoLink { get; } = tenantLogoLink;

    public bool TenantIsDisabled { get; } = tenantIsDisabled;

    /// <summary>
    /// The environment id and name make each value specific to a pair of tenant and environment,
    /// not just to a tenant.
    /// </summary>
    public DeploymentEnvironmentId EnvironmentId { get; } = environmentId;

    public string EnvironmentName { get; } = environmentName;

    public PropertyValueResource Value { get; } = value;

    public string ValueStatus { get; } = valueStatus;
}
