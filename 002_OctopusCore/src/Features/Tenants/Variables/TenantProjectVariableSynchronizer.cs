/*
 * Pairs posted project-template variable values with stored ones and yields one SyncMap per
 * pairing for every template of every project. For each project and template, SyncVariables
 * filters the posted payloads to that template and owner, then passes them with all stored values
 * to SyncTenantVariables. That method matches stored values to posted ones by Id, turns unmatched
 * posts into create entries, and may merge one deletion with one creation into a single
 * replacement. The results come from an iterator, so no work runs until they are enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Data.Model;

namespace Octopus.Core.Features.Tenants.Variables
{
    public class TenantProjectVariableSynchronizer : ITenantProjectVariableSynchronizer
    {
        public IEnumerable<SyncMap> SyncVariables(IReadOnlyCollection<Project> projects, TenantProjectVariablePayload[] variables, IReadOnlyCollection<TenantVariable> existingVariableValues)
        {
            foreach (var project in projects)
            {
                foreach (var template in project.Templates)
                {
                    // A payload must match both the template id and the owner id, so a payload for
                    // another project's template with the same id is excluded.
                    var templatizedVariablesForMatchingOwner = variables.Where(v => v.TemplateId == template.Id && v.OwnerId == project.Id).ToArray();

                    var existingMap = SyncTenantVariables(templatizedVariablesForMatchingOwner,
                        existingVariableValues,
                        template,
                        project
                    );

                    foreach (var syncMap in existingMap)
                    {
                        yield return syncMap;
                    }
                }
            }
        }

        IEnumerable<SyncMap> SyncTenantVariables<THaveTemplates>(TenantProjectVariablePayload[] postedVariablesForOwnerAndTemplate,
            IReadOnlyCollection<TenantVariable> existingVariableValues, ActionTemplateParameter template, THaveTemplates templateOwner)
            where THaveTemplates : IHaveTemplates, IId
        {
            // Stored values are narrowed the same way, and each becomes an entry whose posted
            // value is the payload with the same Id, or null when none was posted.
            var currExistingVariableValues = existingVariableValues.Where(v => v.OwnerId == templateOwner.Id && v.VariableTemplateId == template.Id).ToArray();
            var existingMap = currExistingVariableValues.Select(existing =>
                new SyncMap(template, templateOwner.Id, TenantVariableSetOwnerType.Project)
                {
                    PostedVariableValue = postedVariablesForOwnerAndTemplate.FirstOrDefault(pv => pv.Id == existing.Id),
                    ExistingVariableValue = existing
                }).ToList();

            // Posted payloads whose Id matches no stored value become create-only entries with no
            // existing value.
            var createMap = postedVariablesForOwnerAndTemplate
                .Where(posted => existingMap.All(x => x.ExistingVariableValue?.Id != posted.Id))
                .Select(posted => new SyncMap(template, templateOwner.Id, TenantVariableSetOwnerType.Project)
                {
                    PostedVariableValue = posted,
                }).ToList();

            // If passed in bulk replacement map, we want to replace as:
            //   - a full replacement of the variable value
            //   - with seperate scopes for each value
            var deleteItem = existingMap.FirstOrDefault(m => m.ShouldDelete);
            var createItem = createMap.FirstOrDefault();
            // Only one pair is merged per call. E.g. with stored X and Y both flagged for deletion
            // and new posts P and Q, the result has one entry pairing P with X, Y still deleting,
            // and Q still creating.
            if (deleteItem != null && createItem != null)
            {
                // Contructing SyncMap replacement as
                //     - replacement value from existing (contains project and non-environment scope)
                //     - scope from posted (contains environment specific scope)
                var newSyncMap = new SyncMap(template, templateOwner.Id, TenantVariableSetOwnerType.Project)
                {
                    PostedVariableValue = createItem.PostedVariableValue,
                    ExistingVariableValue = deleteItem.ExistingVariableValue
                };

                // _But_ we don't want to have our posted element in both the existing AND create lists
                // _Nor_ the deleted element in the existing list
                existingMap = existingMap.Where(m => m != deleteItem).Append(newSyncMap).ToList();
                createMap = createMap.Where(m => m != createItem).ToList();
            }

            return existingMap.Concat(createMap);
        }
    }
}
