/*
 * Reports, as information only, when a process may need retention on deployment targets, together
 * with the task's effective retention policy. The retention period from the data provider is
 * reduced to KeepForever, PerformRetention or Undefined. The process is then scanned for
 * target-executed actions that use packages or Git dependencies. DetectFeatureInformation turns
 * the usage and the policy into a result, and a missing process ends with no information.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature
{
    public class TentacleRetentionV2RuleInformation : IV2PipelineCompatibilityRule
    {
        /// <summary>
        /// Bit flags, so package usage and Git dependency usage can be accumulated with |=. With
        /// both bits set the value equals BothPackageAndGitDependencyInUse.
        /// </summary>
        [Flags]
        enum ProcessRetentionUsage
        {
            NotRequired = 0,
            PackageOnDeploymentTarget = 1,
            GitDependencyOnDeploymentTarget = 2,
            BothPackageAndGitDependencyInUse = PackageOnDeploymentTarget | GitDependencyOnDeploymentTarget
        }

        public enum EffectiveRetentionPolicy
        {
            KeepForever,
            PerformRetention,
            Undefined
        }

        readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;

        public TentacleRetentionV2RuleInformation(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider)
        {
            this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        }

        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var retentionPeriod = await compatibilityDetectorServerTaskDataProvider.GetRetentionPeriod(serverTask, cancellationToken);
            var effectiveRetentionPolicy = GetEffectiveRetentionPolicy(retentionPeriod);

            var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
            return process == null
                ? V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound()
                : DetectFeatureInformation(process, effectiveRetentionPolicy);
        }

        /// <summary>
        /// A null period maps to Undefined; otherwise ShouldKeepForever chooses between the other
        /// two values.
        /// </summary>
        public static EffectiveRetentionPolicy GetEffectiveRetentionPolicy(RetentionPeriod? retentionPeriod)
        {
            if (retentionPeriod is null)
                return EffectiveRetentionPolicy.Undefined;

            return retentionPeriod.ShouldKeepForever
                ? EffectiveRetentionPolicy.KeepForever
                : EffectiveRetentionPolicy.PerformRetention;
        }

        /// <summary>
        /// Returns information only, never an incompatibility. Under KeepForever the message names
        /// the policy but not what needs retention. Under any other policy, including Undefined,
        /// the message names what needs retention. The default argument lets callers leave out the
        /// policy and get PerformRetention.
        /// </summary>
        public static V2PipelineCompatibilityRuleResult DetectFeatureInformation(IProcess process, EffectiveRetentionPolicy effectiveRetentionPolicy = EffectiveRetentionPolicy.PerformRetention)
        {
            var retentionUsage = DetectFeatureUsage(process);
            if (effectiveRetentionPolicy == EffectiveRetentionPolicy.KeepForever)
            {
                // Under KeepForever no subject is computed, but usage still decides whether any
                // entry is added.
                return retentionUsage == ProcessRetentionUsage.NotRequired
                    ? V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound()
                    : V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(
                        RuleInformation.Create(EEPSFeatures.FeatureTentacleRetention, "One or more steps may require tentacle retention: {EffectiveRetentionPolicy}", effectiveRetentionPolicy));
            }

            if (retentionUsage == ProcessRetentionUsage.NotRequired)
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

            // Example: a targeted step with a package action and another with a Git dependency
            // give 1 | 2 = 3. That value falls to the discard arm and reads "a package and Git
            // dependency".
            var subjectOfRetention = retentionUsage switch
            {
                ProcessRetentionUsage.PackageOnDeploymentTarget => "a package",
                ProcessRetentionUsage.GitDependencyOnDeploymentTarget => "a Git dependency",
                _ => "a package and Git dependency"
            };
            // The first collection holds the information entry and the second is empty.
            return V2PipelineCompatibilityRuleResult.From([
                RuleInformation.Create(EEPSFeatures.FeatureTentacleRetention, "One or more steps might execute on a deployment target and have {SubjectOfRetention} requiring retention: {EffectiveRetentionPolicy}", subjectOfRetention, effectiveRetentionPolicy)
            ], []);
        }

        /// <summary>
        /// Only steps whose target roles property is present and non-empty are scanned; other steps
        /// add nothing to the usage.
        /// </summary>
        static ProcessRetentionUsage DetectFeatureUsage(IProcess process)
        {
            var retentionUsage = ProcessRetentionUsage.NotRequired;
            foreach (var step in process.GetResolvedSteps()) {
                if (step.Properties.TryGetValue(SpecialVariables.Action.TargetRoles, out var targetRolesValue) && !string.IsNullOrEmpty(targetRolesValue.Value)) {

                    foreach (var action in step.Actions)
                    {
                        // An action whose run-on-server property equals True, compared
                        // case-insensitively, is skipped even inside a targeted step.
                        if (action.Properties.TryGetValue(SpecialVariables.Action.RunOnServer, out var value) && value.Value.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }
                        if (action.IsPackageAction())
                        {
                            retentionUsage |= ProcessRetentionUsage.PackageOnDeploymentTarget;
                        }
                        // Any Git dependency sets the Git bit; a count above one makes no
                        // difference.
                        if (action.GitDependencies.Count > 0)
                        {
                            retentionUsage |= ProcessRetentionUsage.GitDependencyOnDeploymentTarget;
                        }
                    }
                }
            }

            return retentionUsage;
        }

        public string RuleName()
        {
            return "TentacleRetention";
        }
    }
}
