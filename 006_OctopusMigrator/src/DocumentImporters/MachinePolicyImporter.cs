/*
 * Imports machine policies through the convention-based importer, matching them by plain id. The
 * source key is the source document's id with no owner, and the destination key is the stored
 * policy's Id, so a policy matches only when both sides carry the same id.
 */
using System;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Model;
using Octopus.Core.Model.Policies;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class MachinePolicyImporter : ConventionBasedImporter<MachinePolicy, MachinePolicyValidator>
    {
        public override string GetKeyForDestination(IRelationalTransaction transaction, MachinePolicy destination)
        {
            return destination.Id;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner
            {
                Key = source.SourceId,
                OwnerId = null
            };
        }

        /// <summary>
        /// Adds no mapping of its own; the base conversion produces the whole result.
        /// </summary>
        protected override MachinePolicy Convert(ImportedDocument source, ImportContext context, string id, MachinePolicy existing)
        {
            return base.Convert(source, context, id, existing);
        }
    }
}
