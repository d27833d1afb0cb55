using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.AutoDeploy;

namespace CalvaDor.Schedules.AutoDeployments
{
    /// <summary>
    /// Finds deployment targets whose events fall inside an auto-id window, so each pass only reads
    /// what is new.
    /// </summary>
    public interface IAutoDeployMachineFinder
    {
        // Read the new machines that need evaluation
        // a new machine is one that:
        // has been modified (new, or changed resources, comment, roles, etc) since last processed
        // was connected (re-connect) since last processed
        IReadOnlyCollection<AutoDeployMachine> GetDeploymentTargetsThatHaveTriggeredBetweenAutoIds(IQueryExecutor queryExecutor, long? fromAutoId, long? toAutoId);

        /// <summary>
        /// For machines that have processed, there is a possiblity that they were processed while there were deployments in progress.
        /// On a subsequent pass of the task we need to see if those deployments are completed and if so, re-process try and process
        /// all events since they were last processed 
        /// </summary>
        IReadOnlyCollection<AutoDeployMachine> GetDeploymentTargetsThatTriggeredWhileDeploymentsInProgress(IQueryExecutor queryExecutor, long fromAutoId, long toAutoId);
    }
}
