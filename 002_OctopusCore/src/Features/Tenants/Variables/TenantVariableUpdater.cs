/*
 * Applies a batch of tenant variable changes to the document store, one sync entry at a time. For
 * each entry, Update checks the delete, update and create flags independently, in that order, so
 * one entry may trigger more than one action. Before updating or creating, it finds existing scope
 * records for the entry's posted environments. CollateNewAndExistingScopes then reuses those
 * records and adds new ones for the remaining environments. A stored variable's scopes end up
 * matching exactly the posted environment list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Time;
using Octopus.Variables;

namespace Octopus.Core.Features.Tenants.Variables
{
    internal class TenantVariableUpdater : ITenantVariableUpdater
    {
        readonly IDocumentStore<TenantVariable, string> tenantVariableDocumentStore;
        readonly IClock clock;
        /// <summary>
        /// Resolved only when a variable is created, to read the space id for the new document.
        /// </summary>
        readonly Lazy<ISpecificSpacePartition> specificSpacePartition;

        public TenantVariableUpdater(IDocumentStore<TenantVariable, string> tenantVariableDocumentStore, IClock clock, Lazy<ISpecificSpacePartition> specificSpacePartition)
        {
            this.tenantVariableDocumentStore = tenantVariableDocumentStore;
            this.clock = clock;
            this.specificSpacePartition = specificSpacePartition;
        }

        public async Task Update(IReadOnlyCollection<SyncMap> map, Tenant tenant, CancellationToken cancellationToken)
        {
            // Deferred query over every existing value's scopes in the whole map, so a scope can
            // match a different entry's owner and template. It is re-run each time the per-item
            // lookup enumerates it.
            var existingScopes = map.Where(m => m.ExistingVariableValue != null).SelectMany(m => m.ExistingVariableValue.VariableScopes);
            foreach (var item in map)
            {
                if (item.ShouldDelete)
                {
                    await DeleteTenantVariable(item, cancellationToken);
                }

                // SingleOrDefault throws if two existing scopes share the same environment,
                // template and owner. Environments with no match are dropped here, so they become
                // new scopes later. An entry with no posted value gets an empty list.
                var existingScopesForThisItem = item.PostedVariableValue != null
                    ? item.PostedVariableValue.Scope.EnvironmentIds.Select(environmentId => existingScopes.SingleOrDefault(existingScope =>
                                existingScope.EnvironmentId == environmentId &&
                                existingScope.VariableTemplateId == item.VariableTemplateId &&
                                existingScope.OwnerId == item.OwnerId))
                                .Where(scope => scope != null)
                                .Select(scope => scope)
                                .ToList()
                    : new List<TenantVariableScope>();

                if (item.ShouldUpdate)
                {
                    await UpdateTenantVariable(item, existingScopesForThisItem, cancellationToken);
                }

                if (item.ShouldCreate)
                {
                    await CreateTenantVariable(item, item.OwnerType, item.OwnerId, tenant, existingScopesForThisItem, cancellationToken);
                }
            }
        }

        async Task CreateTenantVariable(SyncMap syncMap, TenantVariableSetOwnerType ownerType, string ownerId, Tenant tenant, IReadOnlyCollection<TenantVariableScope> existingScopes, CancellationToken cancellationToken)
        {
            // The create flag implies a posted value and a template, hence the null-forgiving
            // operators.
            var newValue = syncMap.PostedVariableValue!;
            var variableTemplate = syncMap.VariableTemplate!;
            var spaceId = specificSpacePartition.Value.GetSpaceId<TenantVariable>();
            // The id is allocated before construction so that the scopes collated below can carry
            // it.
            var newId = await tenantVariableDocumentStore.AllocateId(cancellationToken);
            var tenantVariable = new TenantVariable(spaceId, newId, ownerType, ownerId)
            {
                TenantId = tenant.Id.ToTenantId(),
                Value = newValue.Value.ToModel(),
                VariableTemplateId = variableTemplate.Id
            };

            tenantVariable.BumpLastModified(clock.GetUtcTime());

            // This runs after TenantId, OwnerId and VariableTemplateId are set, because new scope
            // records copy those properties from tenantVariable.
            var allEnvironmentsInScope = CollateNewAndExistingScopes(existingScopes, newValue.Scope.EnvironmentIds, tenantVariable);
            tenantVariable.ChangeVariableScopes(allEnvironmentsInScope);
            // For certificate templates, the posted raw value is also stored as the related
            // document id.
            if (variableTemplate.IsCertificate())
            {
                tenantVariable.RelatedDocumentId = newValue.Value.Value;
            }
            await tenantVariableDocumentStore.Add(tenantVariable, cancellationToken);
        }

        async Task UpdateTenantVariable(SyncMap syncMap, IReadOnlyList<TenantVariableScope> existingScopes, CancellationToken cancellationToken)
        {
            var existingVariable = syncMap.ExistingVariableValue!;
            // The new model value is built from both the stored value and the posted value, rather
            // than from the posted value alone.
            var newValue = PropertyValueMapping.ToModel(existingVariable.Value, syncMap.PostedVariableValue!.Value);

            existingVariable.ChangeValue(newValue);
            existingVariable.BumpLastModified(clock.GetUtcTime());
            var allEnvironmentsInScope = CollateNewAndExistingScopes(existingScopes, syncMap.PostedVariableValue.Scope.EnvironmentIds, existingVariable);
            existingVariable.ChangeVariableScopes(allEnvironmentsInScope);

            await tenantVariableDocumentStore.Update(existingVariable, cancellationToken);
        }

        async Task DeleteTenantVariable(SyncMap syncMap, CancellationToken cancellationToken)
        {
            var item = syncMap.ExistingVariableValue!;
            await tenantVariableDocumentStore.Remove(item, cancellationToken, true);
        }

        /// <summary>
        /// Existing scopes are kept as they are; each posted environment not already covered gets a
        /// new scope tied to the variable's ids.
        /// </summary>
        static IReadOnlyCollection<TenantVariableScope> CollateNewAndExistingScopes(
            IReadOnlyCollection<TenantVariableScope> existingScopes,
            IReadOnlyCollection<DeploymentEnvironmentId> allEnvironmentsInScope,
            TenantVariable tenantVariable)
        {
            // Except has set semantics, so duplicate posted environments give one scope. Example:
            // posted E1, E2, E2 and existing E1 yield one new scope, for E2.
            var newScopes = allEnvironmentsInScope
                .Except(existingScopes.Select(s => s.EnvironmentId))
                .Select<DeploymentEnvironmentId, TenantVariableScope>(scope => new TenantVariableScope(tenantVariable.Id, tenantVariable.TenantId, tenantVariable.OwnerId,
                    tenantVariable.VariableTemplateId, scope));

            // Existing scopes come first in the result, followed by the newly created ones.
            return existingScopes.Concat(newScopes).ToList();
        }
    }
}
