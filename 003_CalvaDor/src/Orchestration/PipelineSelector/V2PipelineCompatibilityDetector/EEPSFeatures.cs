/*
 * Gathers the named EEPSFeature values in one place: fixed names are static readonly fields, each
 * built once when the class is first used and then shared, while the factory methods build a new
 * EEPSFeature on every call by appending a caller-supplied type to a fixed dotted prefix. Nothing
 * here checks the arguments or looks for duplicate names.
 */
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector
{
    public class EEPSFeatures
    {
        /// <summary>
        /// Names follow a dotted scheme, mostly under feature., with some under step., action. and
        /// package.; within this class the name string is the only thing that sets one feature
        /// apart from another.
        /// </summary>
        public static readonly EEPSFeature ExecutionTimeout = new EEPSFeature("feature.execution-timeout");
        public static readonly EEPSFeature ExecutesOnTargets = new EEPSFeature("feature.target.targets");
        public static readonly EEPSFeature TargetTags = new EEPSFeature("feature.target.tags");
        public static readonly EEPSFeature TargetRunsOnWorker = new EEPSFeature("feature.target.runs-on-worker");
        public static readonly EEPSFeature ExecutionContainerForWorker = new EEPSFeature("feature.execution-container-for-worker");
        public static readonly EEPSFeature BuiltInWorker = new EEPSFeature("feature.worker.built-in");
        public static readonly EEPSFeature CloudTargetDiscovery = new EEPSFeature("feature.cloud-target-discovery");
        public static readonly EEPSFeature DynamicInfrastructure = new EEPSFeature("feature.dynamic-infrastructure");
        public static readonly EEPSFeature ExecutesOnWorkerOnBehalfOfTarget = new EEPSFeature("feature.executes-on-worker.on-behalf-of-target");
        public static readonly EEPSFeature FeatureTentacleRetention = new EEPSFeature("feature.tentacle-retention");
        public static readonly EEPSFeature BypassMutexVar = new EEPSFeature("feature.bypass-mutex.var");
        public static readonly EEPSFeature Tenants = new EEPSFeature("feature.tenants");
        public static readonly EEPSFeature CustomScriptsVar = new EEPSFeature("feature.custom-scripts.var");
        public static readonly EEPSFeature RawScripting = new EEPSFeature("feature.raw-scripting");
        public static readonly EEPSFeature StepRunAScriptUseDotNetScript = new EEPSFeature("step.run-a-script.use-dotnet-script");
        public static readonly EEPSFeature ActionMaxParallelism = new EEPSFeature("action.max-parallelism");
        public static readonly EEPSFeature PackageAcquireMaxParallelism = new EEPSFeature("package.acquire.max-parallelism");
        public static readonly EEPSFeature AutoRetry = new EEPSFeature("feature.auto-retry");
        public static readonly EEPSFeature ConfigAsCode = new EEPSFeature("feature.config-as-code");
        public static readonly EEPSFeature Accounts = new EEPSFeature("feature.accounts");
        public static readonly EEPSFeature AccountsOidc = new EEPSFeature("feature.accounts.oidc");
        public static readonly EEPSFeature GuidedFailure = new EEPSFeature("feature.guided-failure");
        public static readonly EEPSFeature EphemeralEnvironments = new EEPSFeature("feature.ephemeral-environments");
        public static readonly EEPSFeature StepPackages = new EEPSFeature("feature.step-packages");
        public static readonly EEPSFeature IssueTrackers = new EEPSFeature("feature.issue-trackers");
        public static readonly EEPSFeature DeploymentFreezes = new EEPSFeature("feature.deployment-freezes");
        public static readonly EEPSFeature UsesKubernetesAgent = new EEPSFeature("feature.kubernetes-agent");
        public static readonly EEPSFeature Itsm = new EEPSFeature("feature.itsm");
        public static readonly EEPSFeature ConcurrencyData = new EEPSFeature("feature.concurrency-data");
        public static readonly EEPSFeature TransientErrorDetection = new EEPSFeature("feature.transient-error-detection");


        /// <summary>
        /// For example MachineWorkerTypes("Ssh") yields a feature named "machine.worker.types.Ssh";
        /// a null argument concatenates as an empty string, giving "machine.worker.types." with a
        /// trailing dot.
        /// </summary>
        public static EEPSFeature MachineWorkerTypes(string endpointType)
        {
            return new EEPSFeature("machine.worker.types." + endpointType);
        }
        
        /// <summary>
        /// Same pattern as the worker variant but under machine.target.types., so one endpoint type
        /// gives two distinct names depending on whether it is used for a worker or a target.
        /// </summary>
        public static EEPSFeature MachineTargetTypes(string endpointType)
        {
            return new EEPSFeature("machine.target.types." + endpointType);
        }

        /// <summary>
        /// The argument is appended after step.types. exactly as given, with no trimming or case
        /// change, so inputs that differ only in case give different names.
        /// </summary>
        public static EEPSFeature StepTypes(string endpointType)
        {
            return new EEPSFeature("step.types." + endpointType);
        }
        
        /// <summary>
        /// The feed type becomes text through string concatenation, that is through its ToString
        /// result, so the part after feed.type. follows that conversion; the prefix uses singular
        /// "type", unlike the "types" of the factories above.
        /// </summary>
        public static EEPSFeature FeedTypes(FeedType feedType)
        {
            return new EEPSFeature("feed.type." + feedType);
        }

        /// <summary>
        /// Unlike the other factories this one sits under the feature. prefix, so for example
        /// "Schedule" gives "feature.trigger.Schedule".
        /// </summary>
        public static EEPSFeature ProjectTrigger(string triggerType)
        {
            return new EEPSFeature("feature.trigger." + triggerType);
        }
    }
}
