/*
 * Imports project triggers, keying each one by its source id and using the trigger's project as
 * owner. Conversion requires a project id both before and after remapping, and otherwise stops
 * with a controlled failure. For machine filters it remaps environment ids. When an existing
 * trigger is being updated, it also keeps environments that are known only in the destination.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class ProjectTriggerImporter : ConventionBasedImporter<ProjectTrigger, ProjectTriggerValidator>
    {
        public override string GetKeyForDestination(IRelationalTransaction transaction, ProjectTrigger destination)
        {
            return destination.Id;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var projectTrigger = source.As<ProjectTrigger>();
            // ProjectId may be null here, which gives a null owner; Convert then throws for the
            // same trigger.
            var ownerId = projectTrigger.ProjectId;
            return new KeyAndOwner
            {
                Key = source.SourceId,
                OwnerId = ownerId?.Value
            };
        }

        protected override ProjectTrigger Convert(ImportedDocument source, ImportContext context, string id, ProjectTrigger existing)
        {
            var converted = base.Convert(source, context, id, existing);

            if (converted.ProjectId == null)
                throw new ControlledFailureException("Missing SOURCE ProjectId for " + source.SourceId);

            // Checked again after remapping; a null here stops this trigger with a message that
            // names the destination side.
            converted.ProjectId = context.IdentityMap.Remap(converted.ProjectId);
            if (converted.ProjectId == null)
                throw new ControlledFailureException("Missing DESTINATION ProjectId for " + source.SourceId);

            RemapFilterMappings(context, converted, existing);

            return converted;
        }

        private static void RemapFilterMappings(ImportContext context, ProjectTrigger destination, ProjectTrigger existing)
        {
            // Only machine filters carry environment ids, so triggers with any other filter type
            // pass through unchanged.
            if (destination.Filter.FilterType != TriggerFilterType.MachineFilter) return;

            var machineFilter = (MachineFilter) destination.Filter;

            context.IdentityMap.Remap(machineFilter.EnvironmentIds);

            if (existing != null)
            {
                // Environment ids on the existing destination trigger that ExitsInSource does not
                // report are appended, so an update keeps destination-only environments. The
                // existing trigger's filter is cast to MachineFilter for this.
                var environmentIdsFromExistingNotIn = ((MachineFilter) existing.Filter).EnvironmentIds
                    .Where(environmentId => !context.IdentityMap.ExitsInSource(environmentId.Value));

                machineFilter.EnvironmentIds.AddRange(environmentIdsFromExistingNotIn);
            }
        }
    }
}
