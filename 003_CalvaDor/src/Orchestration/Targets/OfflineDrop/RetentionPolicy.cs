/*
 * Enforces retention for the offline-drop journal entries that belong to one retention policy set.
 * ApplyRetentionPolicy picks the entries that fall outside the policy, either by age in days or by
 * a count of newest entries. It deletes their drop directories unless a kept entry still points at
 * the same directory. It then removes every picked entry from the journal.
 */
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;
using Octopus.Shared.Util;
using Octopus.Time;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{
    public class RetentionPolicy
    {
        readonly IOctopusFileSystem fileSystem;
        readonly IDeploymentJournal deploymentJournal;
        readonly IClock clock;

        public RetentionPolicy(IOctopusFileSystem fileSystem, IDeploymentJournal deploymentJournal, IClock clock)
        {
            this.fileSystem = fileSystem;
            this.deploymentJournal = deploymentJournal;
            this.clock = clock;
        }

        public void ApplyRetentionPolicy(string retentionPolicySet, RetentionUnit unit, int quantity, ITaskLog taskLog)
        {
            // Only entries in the given policy set are considered; other sets are never touched.
            var deployments = deploymentJournal.GetAllJournalEntries(taskLog, CancellationToken.None).Where(x => x.RetentionPolicySet == retentionPolicySet).ToList();
            var deploymentsToBeDeleted = GetDeploymentsToDelete(unit, quantity, deployments);

            // if we have found deployments to remove, and there are other deployments that
            // have been applied to the same directory and are kept, we don't delete
            foreach (var deployment in deploymentsToBeDeleted.Where(d => deployments.None(x => x.DroppedTo == d.DroppedTo && deploymentsToBeDeleted.None(y => y.Id == x.Id))))
                DeleteDropLocation(deployment, taskLog);

            // Journal entries are removed even when their directory was spared. If kept entry A
            // and removed entry B share directory X, X stays but B's entry goes.
            deploymentJournal.RemoveJournalEntries(deploymentsToBeDeleted.Select(x => x.Id), taskLog, CancellationToken.None);
        }

        IReadOnlyCollection<JournalEntry> GetDeploymentsToDelete(RetentionUnit unit, int quantity, IEnumerable<JournalEntry> deployments)
        {
            // explicitly keep 1 more deployment than the policy says, so if we have removed every child
            // directory, and this is first deploy to a now empty directory, we don't delete everything
            if (unit == RetentionUnit.Days)
                deployments = deployments.Where(InstalledBeforePolicyDayCutoff(quantity)).ToList();
            else
                deployments = deployments.OrderByDescending(deployment => deployment.InstalledOn).Skip(1 + quantity).ToList();

            return deployments.ToList();
        }

        void DeleteDropLocation(JournalEntry deployment, ITaskLog taskLog)
        {
            // A directory that is already gone is skipped without logging.
            if (!fileSystem.DirectoryExists(deployment.DroppedTo))
                return;

            taskLog.InfoFormat("Removing directory '{0}'", deployment.DroppedTo);
            try
            {
                fileSystem.DeleteDirectory(deployment.DroppedTo, DeletionOptions.TryThreeTimesIgnoreFailure);
            }
            catch (Exception ex)
            {
                // A directory that cannot be deleted is only logged at info level, so retention
                // never fails the task.
                taskLog.InfoFormat("Could not delete directory '{0}' because some files could not be deleted: {1}", deployment.DroppedTo, ex.Message);
            }
        }

        Func<JournalEntry, bool> InstalledBeforePolicyDayCutoff(int days)
        {
            // The clock is read again each time an entry is tested, not once per policy run.
            return journalEntry => journalEntry.InstalledOn < clock.GetUtcTime().AddDays(-days);
        }
    }
}
