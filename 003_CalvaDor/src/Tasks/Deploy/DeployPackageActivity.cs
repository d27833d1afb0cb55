/*
 * Deploys one package step to every machine the deployment context returns for the step's
 * destination roles. It logs the machines it finds and skips the step with a warning when there
 * are none. Otherwise it builds one DeployPackageToTentacleActivity message per machine and hands
 * them all to Runtime in one call, with a parallelism limit taken from the step's variables.
 */
using System;
using System.Linq;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Shared;
using Octopus.Shared.Activities;
using Octopus.Tentacle.Contracts;
using Octopus.Core.Packages;

namespace CalvaDor.Tasks.Deploy
{
    public class DeployPackageActivity : Activity<DeployPackageActivity.Message>
    {
        public override async System.Threading.Tasks.Task Execute(Message message)
        {
            var context = message.Context;
            var package = message.Package;
            var step = message.Step;

            Log.DebugFormat("Finding {0} machines in the following role(s): {1}", context.Environment.Name, string.Join(", ", step.DestinationRoles));
            var tentacles = context.GetMachines(step);
            Log.Debug("Found machines:");
            foreach (var tentacle in tentacles)
            {
                Log.DebugFormat(" - {0} ({1})", tentacle.Name, tentacle.Uri);
            }

            EnsureNotCanceled();

            if (!tentacles.Any())
            {
                Log.WarnFormat("This step will be skipped because there are no machines in the environment '{0}' in the following role(s): {1}.", context.Environment.Name, string.Join(", ", step.DestinationRoles));
                return;
            }

            // ToList builds every per-machine message once, before anything runs, so Runtime
            // receives a fixed list; each message shares the same context, package and step and
            // differs only in Machine and Name.
            var deployMessages = tentacles.Select(tentacle => new DeployPackageToTentacleActivity.Message
            {
                Name = String.Format("Execute step {0} against machine {1}", step.Name, tentacle.Name),
                Context = context,
                Package = package,
                Step = step,
                Machine = tentacle,
            }).ToList();

            EnsureNotCanceled();

            var variableDictionary = context.GatherVariables(new VariableCriteria { Step = step });
            // Variables are gathered at step scope only, with no machine set. GetInt32 yields a
            // nullable value, so when the variable is not set, 0 is passed to Runtime.Execute on
            // the next call.
            var maxParallelism = variableDictionary.GetInt32(SpecialVariables.MaxParallelism);

            Log.InfoFormat("Execute step {0}", step.Name);
            await Runtime.Execute(deployMessages, maxParallelism ?? 0);
            Log.Info("Step completed");
        }

        public class Message : ActivityMessage
        {
            public PackageStep Step { get; set; }
            public StoredPackage Package { get; set; }
            public IDeploymentContext Context { get; set; }
        }
    }
}
