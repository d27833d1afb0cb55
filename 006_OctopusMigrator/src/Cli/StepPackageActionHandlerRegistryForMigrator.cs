/*
 * Supplies the step package action handler registry used while migrating. Each added step package
 * becomes a handler that reports the package's metadata, so code reading ActionHandlers can see
 * which steps exist, but running any handler throws NotImplementedException. Step handlers are
 * kept in a per-instance list exposed through ActionHandlers; health check handlers are created
 * but not kept.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace Octopus.Migrator.Cli
{
    class StepPackageActionHandlerRegistryForMigrator : IStepPackageActionHandlerRegistry
    {
        /// <summary>
        /// Grows only through AddStep, in call order; adding the same package twice stores two
        /// entries.
        /// </summary>
        readonly List<IVersionedActionHandler> actionHandlers = [];

        public IEnumerable<IVersionedActionHandler> ActionHandlers => actionHandlers;
        public IEnumerable<IDeploymentActionDefinition> DeploymentActionDefinitions { get; }

        public IActionHandler AddStep(DeploymentStepStepPackage stepPackage)
        {
            var stubHandler = new StubVersionedActionHandler(stepPackage);
            actionHandlers.Add(stubHandler);
            return stubHandler;
        }

        /// <summary>
        /// Returns a fresh stub on each call and never adds it to actionHandlers, so health checks
        /// stay out of ActionHandlers.
        /// </summary>
        public IActionHandler AddHealthCheck(DeploymentTargetStepPackage _) =>
            new StubActionHandler();

        /// <summary>
        /// Handler with no metadata: its auto-properties have no setters or initialisers, so they
        /// keep default values (null or false), and only GetCommand does anything.
        /// </summary>
        class StubActionHandler : IActionHandler
        {
            static async Task<IActionHandlerResult> ExecuteCommand(ITaskLog taskLog, CancellationToken _)
            {
                await Task.CompletedTask;
                throw new System.NotImplementedException();
            }

            public string Id { get; }
            public string Name { get; }
            public string Description { get; }
            public string Keywords { get; }
            public bool ShowInStepTemplatePickerUI { get; }
            public bool WhenInAChildStepRunInTheContextOfTheTargetMachine { get; }
            public bool CanRunOnDeploymentTarget { get; }
            public ActionHandlerCategory[] Categories { get; }
            public IEnumerable<string>? Features { get; }
            public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
            {
                // The command wraps ExecuteCommand, so it is built without error but throws once
                // executed.
                return context.CustomActionCommand(ExecuteCommand);
            }
        }

        /// <summary>
        /// Reads its metadata live from the wrapped step package, while the flags that would let it
        /// run on a target are fixed at false.
        /// </summary>
        class StubVersionedActionHandler : IVersionedActionHandler
        {
            readonly DeploymentStepStepPackage stepPackage;

            public StubVersionedActionHandler(DeploymentStepStepPackage stepPackage)
            {
                this.stepPackage = stepPackage;
            }

            public string Id => stepPackage.Metadata.Id;
            /// <summary>
            /// Converts the package's version to a string on each read.
            /// </summary>
            public string Version => stepPackage.Metadata.Version.ToString();
            public string Launcher => stepPackage.Metadata.Launcher;
            public string Name => stepPackage.Metadata.Name;
            public string Description => stepPackage.Metadata.Description;
            public string Keywords => null;
            /// <summary>
            /// Only packages marked as a step appear in the step template picker.
            /// </summary>
            public bool ShowInStepTemplatePickerUI => stepPackage.Metadata.IsAStep;
            public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
            public bool CanRunOnDeploymentTarget => false;
            public bool Prerelease => stepPackage.Metadata.Prerelease;
            public string ReleaseNotesUrl => stepPackage.Metadata.ReleaseNotesUrl;
            public ActionHandlerCategory[] Categories { get; }
            public IEnumerable<string> Features => null;

            public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
            {
                return context.CustomActionCommand(new RunCustomAction(ExecuteCommand));
            }

            async Task<IActionHandlerResult> ExecuteCommand(ITaskLog taskLog, CancellationToken _)
            {
                await Task.CompletedTask;
                throw new System.NotImplementedException();
            }
        }
    }
}
