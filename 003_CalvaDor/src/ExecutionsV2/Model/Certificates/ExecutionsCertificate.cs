/*
 * Certificate model used in variable expansion. It answers only for Certificate variables whose
 * referenced entity id equals its Id. It expands one certificate variable into one declaration per
 * stored expansion. Tenant tags, tenant ids and tenanted mode are kept as data and are not read by
 * the expansion methods here.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Certificates;

public class ExecutionsCertificate : IExpandVariables
{
    public ExecutionsCertificate(string id,
        string name,
        IReadOnlyCollection<VariableDeclaration> variableExpansions,
        ReferenceCollection tenantTags,
        ReferenceCollection<TenantId> tenantIds,
        MessageContracts.ServiceBus.ExecutionsTenantedDeploymentMode tenantedDeploymentMode)
    {
        Id = id;
        Name = name;
        VariableExpansions = variableExpansions;
        TenantTags = tenantTags;
        TenantIds = tenantIds;
        TenantedDeploymentMode = tenantedDeploymentMode;
    }
    public string Id { get; private set; }
    public string Name { get; private set; }
    public IReadOnlyCollection<VariableDeclaration> VariableExpansions { get; private set; }
    public ReferenceCollection TenantTags { get; private set; }
    public ReferenceCollection<TenantId> TenantIds { get; private set; }
    public MessageContracts.ServiceBus.ExecutionsTenantedDeploymentMode TenantedDeploymentMode { get; private set; }

    public bool ExpandsVariableType(VariableType variableType)
    {
        return variableType == VariableType.Certificate;
    }

    /// <summary>
    /// Uses ordinal string equality, so the match is case-sensitive.
    /// </summary>
    public bool CanExpand(string referencedEntityId)
    {
        return referencedEntityId == Id;
    }

    public IReadOnlyList<(string name, bool isSensitive)> GetVariableReferencePropertiesToExpand(VariableType variableType)
    {
        // Always throws, so this type can expand only through ExpandVariable.
        throw new System.NotSupportedException("GetVariableReferencePropertiesToExpand is not supported for ExecutionsCertificate");
    }

    public IEnumerable<VariableDeclaration> ExpandVariable(VariableDeclaration variableDeclaration)
    {
        // Guard against non-certificate variables; ExpandsVariableType reports the same
        // restriction.
        if (variableDeclaration.Type != VariableType.Certificate)
        {
            throw new System.InvalidOperationException($"Can only expand variables of type {VariableType.Certificate}");
        }

        // Names are joined with no separator, so a variable "Cert" with an expansion named
        // ".Thumbprint" yields "Cert.Thumbprint". Value, sensitivity and description come from the
        // expansion, and scope comes from the original variable. With no expansions the result is
        // an empty list, and ToList makes it a fixed list.
        return VariableExpansions.Select(variableExpansion =>
            new VariableDeclaration(
                variableDeclaration.Name + variableExpansion.Name,
                variableExpansion.Value,
                variableExpansion.IsSensitive,
                variableDeclaration.Scope,
                variableExpansion.Description)).ToList();
    }
}
