/*
 * Upgrades one Tentacle in three sequential steps: upload the package, deploy it on the Tentacle,
 * then restart the service. The creating command stores the squid, package and logger in persisted
 * Data, which each later step reads. Each step dispatches a command under a child activity and
 * registers it as a named supervised operation. The event that step produces is then delivered to
 * the next Receive, so the handlers must run in that order. The restarted event ends the upgrade,
 * succeeding with the running version the Tentacle reports.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy.Package;
using Octopus.Platform.Deployment.Messages.PackageUpload;
using Octopus.Platform.Deployment.Messages.Restart;
using Octopus.Platform.Deployment.Messages.Upgrade;
using Octopus.Platform.Variables;
using Pipefish;
using System;

namespace CalvaDor.Orchestration.Upgrade
{
    [Description("Tentacle Upgrade")]
    public class TentacleUpgrade : PersistentActor<TentacleUpgradeData>,
        ICreatedBy<UpgradeTentacleCommand>,
        IReceive<UpgradeTentacleCommand>,
        IReceive<PackageUploadedEvent>,
        IReceive<TentaclePackageDeployedEvent>,
        IReceive<TentacleRestartedEvent>
    {
        private readonly ISupervisedActivity supervised;

        public TentacleUpgrade()
        {
            supervised = RegisterAspect<SupervisedActivity>();
        }

        public void Receive(UpgradeTentacleCommand message)
        {
            // Later handlers read TentacleSquid and Package from here, so this handler must run
            // first. WasCancelled is left at its default.
            Data = new TentacleUpgradeData {TentacleSquid = message.TentacleSquid, Package = message.Package, Logger = message.Logger};

            // Unlike the deploy and restart steps, the upload is dispatched without a target, with
            // the Tentacle squid carried inside the command.
            var uploadMessage = Dispatch(new UploadPackageCommand(message.Package, message.TentacleSquid, true, supervised.Activity.CreateChild("Upload the new Tentacle package")));
            supervised.BeginOperation("Upload", uploadMessage.Id);
        }

        public void Receive(PackageUploadedEvent message)
        {
            // All variable values below are built as "." plus the squid, so squid "SQ-1" yields
            // ".SQ-1".
            var fakeRetentionSetId = "." + Data.TentacleSquid;
            var fakeProjectId = "." + Data.TentacleSquid;
            var fakeProjectName = "." + Data.TentacleSquid;
            // Environment name and id, project id and name, and retention policy set are all given
            // that same derived string for the deploy command.
            var specialVariables = new List<Variable> { 
                                            new Variable(SpecialVariables.Environment.Name, fakeProjectId),
                                            new Variable(SpecialVariables.Environment.Id, fakeProjectId),
                                            new Variable(SpecialVariables.Project.Id, fakeProjectId), 
                                            new Variable(SpecialVariables.Project.Name, fakeProjectName),
                                            new Variable(SpecialVariables.RetentionPolicySet, fakeRetentionSetId)  
                                        };

            var deployMessage = Dispatch(Data.TentacleSquid, new TentacleDeployPackageCommand(supervised.Activity.CreateChild("Deploy the Tentacle package"), Data.Package.Metadata, specialVariables));
            supervised.BeginOperation("Deploy", deployMessage.Id);
        }

        public void Receive(TentaclePackageDeployedEvent message)
        {
            // This step is reached only after the deploy operation reports the package as
            // deployed.
            var restartMessage = Dispatch(Data.TentacleSquid, new TentacleRestartCommand(supervised.Activity.CreateChild("Restart the Tentacle service")));
            supervised.BeginOperation("Restart", restartMessage.Id);
        }

        public void Receive(TentacleRestartedEvent message)
        {
            // The reported version is the one the restarted Tentacle says it is running, not the
            // version read from the package.
            supervised.SucceedWithInfo(new TentacleUpgradedEvent(Data.TentacleSquid, message.RunningVersion), "The Tentacle is upgraded");
        }
    }
}
