/*
 * Lists the distinct role names of the deployment targets in environments the caller may view.
 * Targets come from the full-table cache, read through an all-permissions transaction. Visibility
 * is then filtered per environment against the caller's principal. Roles are merged without regard
 * to case and sorted before being returned as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Model.Users;

namespace CalvaDor.Web.Api.Actions
{
    public class MachineRolesListAllAction : CustomActionResponder<MachineRolesListAllAction>
    {
        static readonly OctopusJsonRegistration<IEnumerable<string>> resultRegistration = Responder<CustomActionResponseDescriptor<MachineRolesListAllAction>>.RegisterReturnedResponse<IEnumerable<string>>(HttpStatusCode.OK);
        readonly IOctopusRelationalTransaction transaction;
        readonly IOctopusRelationalStore store;
        readonly ISinglePartitionPrincipal singlePartitionPrincipal;
        
        public MachineRolesListAllAction(IOctopusRelationalTransaction transaction, IOctopusRelationalStore store, ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.transaction = transaction;
            this.store = store;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        /// <summary>
        /// No action-level permission is needed because visibility is filtered per environment
        /// inside ExecuteRegistered.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // A target counts if any one of its environments passes the EnvironmentView check. A
            // target with no environments is dropped, since Any is false on an empty list.
            // Duplicates are removed ignoring case, so "Web" and "web" yield one entry, keeping
            // the first one met.
            var roles = store.FullTableCache.ForReadingOnly.Get<DeploymentTarget>(transaction.AsUserWithAllPermissions()).Where(r => r.EnvironmentIds.Any(e => singlePartitionPrincipal.IsAuthorizedFor(Permission.EnvironmentView, e)))
                .SelectMany(m => m.Roles)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(o=> o)
                .ToList();

            return resultRegistration.ReturnOctopusJson(this, roles);
        }
    }
}
