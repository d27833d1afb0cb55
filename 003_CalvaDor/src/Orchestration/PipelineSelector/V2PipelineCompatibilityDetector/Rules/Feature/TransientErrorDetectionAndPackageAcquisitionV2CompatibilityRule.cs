/*
 * Adds an information entry when the task's connectivity policy, fetched from the shared data
 * provider, uses SkipUnavailableMachines. It never reports an incompatibility.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature
{
    public class TransientErrorDetectionAndPackageAcquisitionV2CompatibilityRule : IV2PipelineCompatibilityRule
    {
        readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;

        public TransientErrorDetectionAndPackageAcquisitionV2CompatibilityRule(ICompatibilityDetectorServerTaskDataProvider provider)
        {
            compatibilityDetectorServerTaskDataProvider = provider;
        }

        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var connectivityPolicy
                = await compatibilityDetectorServerTaskDataProvider.GetConnectivityPolicy(serverTask, cancellationToken);

            // A missing policy, or any skip behaviour other than SkipUnavailableMachines, gives a
            // compatible result with no information.
            if (connectivityPolicy == null || connectivityPolicy.SkipMachineBehavior !=
                CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.SkipMachineBehavior.SkipUnavailableMachines)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }

            var result = RuleInformation.Create(EEPSFeatures.TransientErrorDetection,
                $"TransientErrorDetection is using SkipMachineBehaviour");

            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(result);
        }

        public string RuleName()
        {
            return "TransientErrorDetection";
        }
    }
}
