/*
 * Decides, for one variable template and owner, whether a tenant's variable should be created,
 * updated or deleted by comparing the posted value with the stored one. Each flag combines whether
 * a stored value exists with an analysis object that is rebuilt on every property read, and no
 * state is shared between reads.
 */
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Features.Tenants.Variables;

public class SyncMap
{
    public SyncMap(ActionTemplateParameter variableTemplate, string ownerId, TenantVariableSetOwnerType variableSetOwnerType)
    {
        OwnerId = ownerId;
        OwnerType = variableSetOwnerType;
        VariableTemplate = variableTemplate;
    }

    /// <summary>
    /// Returns null when no template was given, rather than throwing.
    /// </summary>
    public string VariableTemplateId => VariableTemplate?.Id;
    public string OwnerId { get; }
    public TenantVariableSetOwnerType OwnerType { get; }
    public ActionTemplateParameter VariableTemplate { get; }

    public TenantVariable ExistingVariableValue { get; init; }
    public ITenantVariable PostedVariableValue { get; init; }

    bool HasExistingVariable => ExistingVariableValue != null;

    /// <summary>
    /// ShouldCreate is never true together with ShouldDelete or ShouldUpdate, because it requires
    /// that no stored value exists and the other two require one.
    /// </summary>
    public bool ShouldDelete => HasExistingVariable && DeletionAnalysis.ShouldDelete;
    public bool ShouldCreate => !HasExistingVariable && CreationAnalysis.ShouldCreate;
    public bool ShouldUpdate => HasExistingVariable && UpdateAnalysis.ShouldUpdate;

    /// <summary>
    /// Each read builds a new analysis from the posted and stored values, so no result is cached.
    /// </summary>
    ValueAnalysis ValueAnalysis => new(PostedVariableValue, ExistingVariableValue);
    ScopeAnalysis ScopeAnalysis => new(PostedVariableValue, ExistingVariableValue);
    DeletionAnalysis DeletionAnalysis => new(PostedVariableValue);
    CreationAnalysis CreationAnalysis => new(PostedVariableValue);

    /// <summary>
    /// An update decision depends on both the value comparison and the scope comparison.
    /// </summary>
    UpdateAnalysis UpdateAnalysis => new(ValueAnalysis, ScopeAnalysis);
}
