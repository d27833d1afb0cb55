/*
 * Upgrades one Tentacle by running three child activities in order through Runtime: a forced
 * upload of the package, then the package deployment, then the service restart. Cancellation is
 * checked between the steps. The outcome is always recorded in message.Result as an UpgradeResult,
 * and no exception leaves Execute.
 */
using Octopus.Core.Model;
using CalvaDor.Tasks.Deploy;
using Octopus.Shared.Activities;
using Octopus.Core.Packages;
using Task = System.Threading.Tasks.Task;

namespace CalvaDor.Tasks.Upgrades
{
    public class UpgradeTentacleActivity : Activity<UpgradeTentacleActivity.Message>
    {
        public override async Task Execute(Message message)
        {
            try
            {
                Log.Info("Step 1: Upload package");
                // ForceUpload is true, so the package is sent even if the machine may already hold
                // it.
                await Runtime.Execute(new UploadPackageActivity.Message
                {
                    Name = string.Format("Step 1: Upload package {0} to machine {1}", message.Package, message.MachineToUpgrade),
                    StoredPackage = message.Package,
                    ForceUpload = true,
                    Destination = message.MachineToUpgrade
                });
                EnsureNotCanceled();

                Log.Info("Step 2: Deploy package");
                await Runtime.Execute(new DeployTentaclePackageActivity.Message
                {
                    Name = string.Format("Step 2: Deploy package {0}", message.Package),
                    MachineToUpgrade = message.MachineToUpgrade,
                    Package = message.Package
                });
                EnsureNotCanceled();

                Log.Info("Step 3: Restart Tentacle agent service");
                var restart = new RestartTentacleActivity.Message()
                {
                    Name = string.Format("Step 3: Restart Tentacle agent service {0}", message.MachineToUpgrade),
                    MachineToRestart = message.MachineToUpgrade
                };
                await Runtime.Execute(restart);

                // The version comes from the restart activity's health result, which is set only
                // when the Tentacle answered; a restart timeout throws instead and lands in the
                // catch.
                message.Result = new UpgradeResult(message.MachineToUpgrade.Uri, null, restart.Result.Version);
                Log.Info("Upgrade complete");
            }
            catch (System.Exception e)
            {
                // Every exception, including a cancellation raised by EnsureNotCanceled, becomes a
                // failed result that carries the exception and no version.
                message.Result = new UpgradeResult(message.MachineToUpgrade.Uri, e, null);
            }
        }

        public class Message : ActivityMessage
        {
            public MachineEndpoint MachineToUpgrade { get; set; }
            public StoredPackage Package { get; set; }
            public UpgradeResult Result { get; set; }
        }
    }
}
