/*
 * Reports whether a posted tenant variable's environment scope differs from the stored one,
 * comparing the environment ids as sets so that order and duplicates are ignored.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Tenants.Variables
{
    public class ScopeAnalysis
    {
        readonly ITenantVariable? posted;
        readonly TenantVariable? existing;

        public ScopeAnalysis(ITenantVariable? posted, TenantVariable? existing)
        {
            this.posted = posted;
            this.existing = existing;
        }

        /// <summary>
        /// A null post never counts as a scope change, while a null stored variable compares as an
        /// empty set; e.g. posted {A,B} against stored scopes A,B,A is not different.
        /// </summary>
        public bool ScopeIsDifferent => posted != null && !PostedScope.SetEquals(ExistingScope);
        HashSet<DeploymentEnvironmentId> PostedScope => posted?.Scope.EnvironmentIds.ToHashSet() ?? new HashSet<DeploymentEnvironmentId>();
        HashSet<DeploymentEnvironmentId> ExistingScope => existing?.VariableScopes.Select(vs => vs.EnvironmentId).ToHashSet() ?? new HashSet<DeploymentEnvironmentId>();
    }
}
