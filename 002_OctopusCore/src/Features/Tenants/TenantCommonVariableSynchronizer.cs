/*
 * Pairs posted common-variable values with stored tenant variables for each template of each
 * library variable set, producing sync entries that hold a posted value, a stored value, or both.
 * SyncVariables walks sets and templates lazily. For each template it picks out the posted values
 * with that template's id and hands them to SyncTenantVariables. That method matches posted and
 * stored values by variable Id within one owner and template. It then merges one stored value
 * flagged ShouldDelete with one unmatched posted value, so a delete plus a create becomes a single
 * entry.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Data.Model;

namespace Octopus.Core.Features.Tenants
{
    public class TenantCommonVariableSynchronizer : ITenantCommonVariableSynchronizer
    {
        /// <summary>
        /// Results are yielded lazily, so enumerating twice reruns all matching. Posted values
        /// whose TemplateId matches no template in the given sets yield no entry.
        /// </summary>
        public IEnumerable<SyncMap> SyncVariables(IReadOnlyCollection<LibraryVariableSet> libraryVariableSets, TenantCommonVariablePayload[] variables, IReadOnlyCollection<TenantVariable> existingVariableValues)
        {
            foreach (var libraryVariableSet in libraryVariableSets)
            {
                foreach (var template in libraryVariableSet.Templates)
                {
                    var posted = variables.Where(v => v.TemplateId == template.Id).ToArray();
                    var synced = SyncTenantVariables(posted, existingVariableValues, template, libraryVariableSet);
                    foreach (var s in synced)
                    {
                        yield return s;
                    }
                }
            }
        }

        SyncMap[] SyncTenantVariables<THaveTemplates>(TenantCommonVariablePayload[] postedVariableValues, IReadOnlyCollection<TenantVariable> existingVariableValues, ActionTemplateParameter template, THaveTemplates templateOwner)
            where THaveTemplates : IHaveTemplates, IId
        {
            // Only stored values for this owner and this template take part; all others are
            // ignored here.
            var existingItems = existingVariableValues
                .Where(v => v.OwnerId == templateOwner.Id && v.VariableTemplateId == template.Id).ToArray();
            var existingMap = existingItems.Select(existing =>
            {
                // A stored value with no posted value of the same Id keeps a null
                // PostedVariableValue.
                var postedVariableValue = postedVariableValues.FirstOrDefault(pv => pv.Id == existing.Id);
                return new SyncMap(template, templateOwner.Id, TenantVariableSetOwnerType.LibraryVariableSet) { PostedVariableValue = postedVariableValue, ExistingVariableValue = existing };
            }).ToList();
            // Example: stored A and B, posted B and C, gives entries A (no posted value) and B
            // (paired), plus a create-only entry for C.
            var createMap = postedVariableValues.Where(posted => existingMap.All(x => x.ExistingVariableValue?.Id != posted.Id)).Select(posted => new SyncMap(template, templateOwner.Id, TenantVariableSetOwnerType.LibraryVariableSet) { PostedVariableValue = posted }).ToList();
            var deleteItem = existingMap.FirstOrDefault(m => m.ShouldDelete);
            var createItem = createMap.FirstOrDefault();
            // Only the first flagged entry and the first create are merged. If A is flagged, A and
            // C form one entry with C's posted value and A's stored value, placed after B, and no
            // create entry remains.
            if (deleteItem != null && createItem != null)
            {
                var sync = new SyncMap(template, templateOwner.Id, TenantVariableSetOwnerType.LibraryVariableSet) { PostedVariableValue = createItem.PostedVariableValue, ExistingVariableValue = deleteItem.ExistingVariableValue };
                existingMap = existingMap.Where(m => m != deleteItem).Append(sync).ToList();
                createMap = createMap.Where(m => m != createItem).ToList();
            }

            return existingMap.Concat(createMap).ToArray();
        }
    }
}
