/*
 * Machine operations: taking a machine offline and committing that change, deciding whether health
 * checks or deployments may skip a machine, whether Calamari or Tentacle may be updated, and which
 * account a Tentacle update uses.
 */
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Model.Machines
{
    public interface IMachineService
    {
        void TakeMachineOfflineAndCommit(Machine machine);
        bool CanMachineBeSkippedDuringHealthCheck(Machine machine);
        bool CanMachineBeSkippedDuringDeployment(DeploymentTarget deploymentTarget, Project project);
        bool CanCalamariBeUpdatedOnFirstHealthCheck(Machine machine);
        bool CanCalamariBeUpdatedOnAnyHealthCheck(Machine machine);
        bool CanTentacleBeUpdated(Machine machine);
        Account GetTentacleUpdateAccount(Machine machine);
    }
}
