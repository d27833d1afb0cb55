/*
 * Checks whether the workers a deployment process may run on are supported by the V2 pipeline.
 * After loading the process, manifest and environment for a server task, it asks the worker finder
 * for the default pool and its workers. It hands those workers to EEPSSupportedMachineTypes for a
 * verdict, and adds a built-in-worker reason when the pool may fall back to the built-in worker.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules
{
    public class MayExecutedOnUnsupportedWorkersV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
    {
        readonly EEPSWorkerFinder eepsWorkerFinder;
        readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;

        public MayExecutedOnUnsupportedWorkersV2PipelineCompatibilityRule(
            ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
            EEPSWorkerFinder eepsWorkerFinder)
        {
            this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
            this.eepsWorkerFinder = eepsWorkerFinder;
        }

        public string RuleName()
        {
            return "ExecutesOnUnsupportedWorkerTypes";
        }

        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
            var manifest = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);
            var environment = await compatibilityDetectorServerTaskDataProvider.GetEnvironment(serverTask, cancellationToken);

            return await DetectIncompatibilitiesWithV2Pipeline(process, manifest, environment, cancellationToken);
        }

        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(IProcess process, VariableSet manifest,
            DeploymentEnvironmentBase environment, CancellationToken cancellationToken)
        {
            if (process == null)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }

            if (manifest == null)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }

            var defaultPool = await eepsWorkerFinder.GetDefaultPoolAndWorkersForProcess(process, manifest, environment, cancellationToken);

            // A missing default pool is the only early exit that reports an incompatibility; the
            // null process and manifest cases return an empty result instead.
            if (defaultPool == null)
            {
                return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                    IncompatibilityReason.Create("No default worker pool exists on instance, something is wrong with the instance."));
            }

            // Only the workers of the default pool are judged; the rule looks at no other pools.
            var workerIncompatibilityReasons = EEPSSupportedMachineTypes.CheckWorkerCompatibilityWithV2(defaultPool.Workers);

            // The built-in worker reason is added after the check's own reasons, and the check's
            // extra information is carried into the rebuilt result, so nothing from the check is
            // dropped.
            if (defaultPool.MayUseBuiltInWorker)
            {
                return V2PipelineCompatibilityRuleResult.From(workerIncompatibilityReasons.ExtraInformation,
                    workerIncompatibilityReasons.ReasonsForIncompatibility.Append(IncompatibilityReason.Create(EEPSFeatures.BuiltInWorker, "Process may attempt to resolve a built-in worker")));
            }

            // Returned unchanged when the pool cannot use the built-in worker; it may hold reasons
            // or be empty.
            return workerIncompatibilityReasons;
        }
    }
}
