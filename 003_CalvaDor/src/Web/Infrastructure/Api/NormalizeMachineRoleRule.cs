/*
 * A persistence rule for deployment targets. After mapping and before storing, it rewrites each
 * role on the target to the spelling already used across all deployment targets, matching without
 * regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class NormalizeMachineRoleRule : PersistenceRule<DeploymentTarget, DeploymentTargetResource>
    {
        public override string Description => "";

        public IOctopusRelationalTransaction Transaction { get; set; }

        public IOctopusRelationalStore Store { get; set; }

        protected override void AfterMapBeforeStore(DeploymentTarget model, DeploymentTargetResource resource, ISpecialRuleContext context)
        {
            // Builds a map from each lower-cased role to its first spelling seen in the cached
            // targets. For example, if the cache holds "Web-Server" and then "web-server", the key
            // "web-server" maps to "Web-Server".
            var distinctRoles = Store.FullTableCache.ForReadingOnly.Get<DeploymentTarget>(Transaction)
                .SelectMany(m => m.Roles)
                .ToList()
                .GroupBy(r => r.ToLowerInvariant(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First());

            var normalizedRoles = NormalizeRoles(distinctRoles, model.Roles);
            model.Roles.ReplaceAll(normalizedRoles);
        }

        public IEnumerable<string> NormalizeRoles(Dictionary<string, string> allRoles , ReferenceCollection machineRoles)
        {
            // An incoming "WEB-SERVER" becomes "Web-Server", while a role that no target uses yet,
            // such as "db", is kept as given.
            return machineRoles.Select(role => allRoles.ContainsKey(role.ToLowerInvariant()) ? allRoles[role.ToLowerInvariant()] : role).ToList();
        } 
    }
}
