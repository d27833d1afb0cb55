/*
 * Before the resource is mapped over the tenant, deletes the tenant's stored variables for
 * project–environment pairs that the incoming resource drops. The pairs are compared as (project
 * id, environment id) tuples. The deletions go through the same injected transaction as the save.
 */
using System;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class UnmappedTenantVariablesWillBeRemovedRule : PersistenceRule<Tenant, Core.Resources.TenantResource>
    {
        public IRelationalTransaction Transaction { get; set; }
        public override string Description => "Tenant variables which belong to projects no longer mapped by the tenant re to be removed";

        protected override void BeforeMap(Tenant model, Core.Resources.TenantResource resource, ISpecialRuleContext context)
        {
            // The base hook runs first, and then the removed pairs are worked out from the model
            // as it is still stored.
            base.BeforeMap(model, resource, context);

            var after = resource.ProjectEnvironments.SelectMany(p => p.Value.Select(f => new Tuple<string, string>(p.Key, f)));
            var before = model.ProjectEnvironments.SelectMany(p => p.Value.Select(f => new Tuple<string, string>(p.Key, f)));

            // Tuples compare by value, so equal id strings match. Example: before is {P1:[E1,E2]}
            // and after is {P1:[E1]}, which gives removed [(P1,E2)]. A project dropped entirely
            // adds all of its pairs.
            var removedMappings = before.Where(t => !after.Contains(t)).ToList();
            if (!removedMappings.Any())
                return;

            // Every variable of the tenant is loaded by TenantId. Then, in memory, only those
            // whose OwnerId and EnvironmentId match a removed pair are kept and deleted.
            Transaction.Query<TenantVariable>()
                .Where("TenantId = @tenantId").Parameter("tenantId", model.Id)
                .ToList()
                .Where(v => removedMappings.Any(m => v.OwnerId == m.Item1 && v.EnvironmentId == m.Item2))
                .ToList()
                .ForEach(t => Transaction.Delete(t));
        }
    }
}
