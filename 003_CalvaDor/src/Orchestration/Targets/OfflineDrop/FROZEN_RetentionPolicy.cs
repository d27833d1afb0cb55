using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{
    public class FROZEN_RetentionPolicy
    {
        readonly IOctopusFileSystem fileSystem;
        private readonly FROZEN_DeploymentJournal deploymentJournal;
        private readonly IClock clock;

        public FROZEN_RetentionPolicy(IOctopusFileSystem fileSystem, FROZEN_DeploymentJournal deploymentJournal, IClock clock)
        {
            this.fileSystem = fileSystem;
            this.deploymentJournal = deploymentJournal;
            this.clock = clock;
        }

        /// <summary>
        /// Applies a retention policy based on the given set of parameters.
        /// </summary>
        /// <param name="retentionPolicySet">A unique identifier for a retention policy.</param>
        /// <param name="unit">The unit of the retentionPolicy</param>
        /// <param name="quantity">The retention quantity - either the number of previous versions to keep, or the number of days to keep.</param>
        public void ApplyRetentionPolicy(string retentionPolicySet, RetentionUnit unit, int quantity, Extensibility.HostServices.Diagnostics.ITaskLog taskLog)
        {
            // Only journal entries in the same retention policy set are considered, including when
            // checking whether a drop folder is still in use.
            var deployments = deploymentJournal.GetAllJournalEntries(taskLog)
                .Where(x => x.RetentionPolicySet == retentionPolicySet)
                .ToList();

            var deploymentsToDelete = GetDeploymentsToDelete(unit, quantity, deployments);

            // A folder is kept if any entry in the set that is not being deleted still points to
            // it. Journal entries are removed whether or not their folder was deleted.
            foreach (var deployment in deploymentsToDelete.Where(d => deployments.None(x => x.DroppedTo == d.DroppedTo && deploymentsToDelete.None(y => y.Id == x.Id))))
            {
                DeleteDropLocation(deployment, taskLog);
            }

            deploymentJournal.RemoveJournalEntries(deploymentsToDelete.Select(x => x.Id), taskLog);
        }

        private IReadOnlyCollection<JournalEntry> GetDeploymentsToDelete(RetentionUnit unit, int quantity, IEnumerable<JournalEntry> deployments)
        {
            // For days, entries older than now minus quantity days are removed, so a quantity of 7
            // keeps the last week. Otherwise the newest 1 + quantity entries are kept: the current
            // one plus quantity previous ones. A quantity of 2 keeps 3 entries.
            if (unit == RetentionUnit.Days)
            {
                deployments = deployments.Where(InstalledBeforePolicyDayCutoff(quantity))
                    .ToList();
            }
            else
            {
                deployments = deployments.OrderByDescending(deployment => deployment.InstalledOn).Skip(1 + quantity).ToList();
            }
            return deployments.ToList();
        }

        private void DeleteDropLocation(JournalEntry deployment, Extensibility.HostServices.Diagnostics.ITaskLog taskLog)
        {
            // Missing folders are skipped. Delete failures are only logged, so the retention run
            // never fails because of file locks.
            if (!fileSystem.DirectoryExists(deployment.DroppedTo))
                return;

            taskLog.InfoFormat("Removing directory '{0}'", deployment.DroppedTo);
            try
            {
                fileSystem.DeleteDirectory(deployment.DroppedTo, DeletionOptions.TryThreeTimesIgnoreFailure);
            }
            catch (Exception ex)
            {
                taskLog.InfoFormat("Could not delete directory '{0}' because some files could not be deleted: {1}", deployment.DroppedTo, ex.Message);
            }
        }
        
        private Func<JournalEntry, bool> InstalledBeforePolicyDayCutoff(int days)
        {
            // The clock is read again for each entry, so the cutoff can move slightly during one
            // run.
            return journalEntry => journalEntry.InstalledOn < clock.GetUtcTime().AddDays(-days);
        }
    }
}
