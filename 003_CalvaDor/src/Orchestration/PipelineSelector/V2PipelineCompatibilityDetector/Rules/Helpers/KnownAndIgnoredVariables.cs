/*
 * Assembles the flat list of variable names exposed as VariablesToIgnore. It draws on three
 * sources: local arrays grouped by kind (deployment, miscellaneous, action, step, package,
 * tentacle), the ignore lists held by per-technology helper classes, and the names each listed
 * compatibility rule reports through VariablesCheckedByThisRule. The static arrays are filled once
 * at type initialisation and never changed. The property reads every source on each access and
 * concatenates them, in source order, into a fresh array. Nothing is filtered or deduplicated, so
 * a name held by two sources appears twice in the result.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Performance;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.StepTypeRules;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers
{
    public static class KnownAndIgnoredVariables
    {
        /// <summary>
        /// Deployment-level names; they end up in the same combined list as every other group, so
        /// the grouping here only organises the source.
        /// </summary>
        static readonly string[] DeploymentVariablesSupportedInV2 =
        {
            SpecialVariables.Deployment.DeployToDisabledMachines,
            SpecialVariables.Deployment.WorkerLeaseCap
        };

        /// <summary>
        /// Kept apart from the ignored group below only for readability; both arrays are appended
        /// unchanged to the same result.
        /// </summary>
        static readonly string[] MiscellaneousVariablesSupportedByThePipeline =
        {
            SpecialVariables.RunbookRun.Id,
            SpecialVariables.FailureEncountered,
            SpecialVariables.SuppressDuplicateVariableWarning,
            SpecialVariables.Acquire.DeltaCompressionEnabled
        };

        static readonly string[] MiscellaneousVariablesIgnoredByThePipeline =
        {
            SpecialVariables.AllowInteractivePowerShell,
            SpecialVariables.SuppressNestedScriptWarning
        };

        /// <summary>
        /// SpecialVariables.Action.EnabledFeatures also heads
        /// KnownCalamariVariables.VariablesPassedToCalamariIgnoredByThePipeline, so it appears at
        /// least twice in the combined array.
        /// </summary>
        static readonly string[] ActionVariablesSupportedInV2 =
        {
            SpecialVariables.Action.Template.Id,
            SpecialVariables.Action.Template.Version,
            SpecialVariables.Action.ConditionVariableExpression,
            SpecialVariables.Action.Status.Code,
            SpecialVariables.Action.Status.ErrorDetail,
            SpecialVariables.Action.Status.Error,
            SpecialVariables.Action.EnabledFeatures
        };

        /// <summary>
        /// Step-level counterparts of some action entries above, such as the condition expression
        /// and status code.
        /// </summary>
        static readonly string[] StepVariablesSupportedInV2 =
        {
            SpecialVariables.Step.ConditionVariableExpression,
            SpecialVariables.Step.Status.Code,
            SpecialVariables.Step.Number
        };

        /// <summary>
        /// Mixes SpecialVariables constants with literal names and names built by the
        /// KnownVariables package helpers. Literals are taken exactly as written, so a spelling
        /// difference produces a separate entry rather than matching a constant. The helper-built
        /// entries pass "*" as the package reference instead of a concrete package name.
        /// </summary>
        static readonly string[] ActionPackageVariablesSupportedInV2 =
        {
            SpecialVariables.Action.Package.PackageId,
            SpecialVariables.Action.Package.PackageVersion,
            SpecialVariables.Action.Package.FeedId,
            SpecialVariables.Action.Package.NuGetPackageId,
            SpecialVariables.Action.Package.NuGetPackageVersion,
            SpecialVariables.Action.Package.NuGetFeedId,
            SpecialVariables.Action.Package.AdditionalXmlConfigurationTransforms,
            SpecialVariables.Action.Package.AutomaticallyRunConfigurationTransformationFiles,
            SpecialVariables.Action.Package.AutomaticallyUpdateAppSettingsAndConnectionStrings,
            SpecialVariables.Action.Package.CustomInstallationDirectory,
            SpecialVariables.Action.Package.CustomInstallationDirectoryShouldBePurgedBeforeDeployment,
            SpecialVariables.Action.Package.UpdateIisWebsite,
            SpecialVariables.Action.Package.UpdateIisWebsiteName,
            SpecialVariables.Action.Package.IgnoreConfigTransformationErrors,
            SpecialVariables.Action.Package.IgnoreVariableReplacementErrors,
            SpecialVariables.Action.Package.TreatConfigTransformationWarningsAsErrors,
            "Octopus.Action.Package.IgnoreConfigTranformationErrors",
            "Octopus.Action.Package.CustomInstallationDirectoryPurgeExclusions",
            "Octopus.Action.Package.CustomPackageFileName",
            "Octopus.Action.Package.JsonConfigurationVariablesTargets",
            "Octopus.Action.Package.EnableDiagnosticsConfigTransformationLogging",
            KnownVariables.Action.Packages.FeedIdForPackage("*"),
            KnownVariables.Action.Packages.ImageForPackage("*"),
            KnownVariables.Action.Packages.RegistryForPackage("*"),
            KnownVariables.Action.Packages.FeedUserNameForPackage("*"),
            KnownVariables.Action.Packages.FeedPasswordForPackage("*"),
            SpecialVariables.Action.Package.SkipIfAlreadyInstalled,
            SpecialVariables.Action.Package.ShouldDownloadOnTentacle,
            SpecialVariables.Action.Package.TransferPath,
        };

        /// <summary>
        /// Holds a single name but is kept as an array so it can be appended with AddRange like the
        /// other groups.
        /// </summary>
        static readonly string[] TentacleCurrentDeploymentVariables =
        {
            SpecialVariables.Tentacle.CurrentDeployment.PackageFilePath,
        };

        /// <summary>
        /// Computed on every read rather than cached, so each caller pays for rebuilding the list
        /// and receives its own array.
        /// </summary>
        public static string[] VariablesToIgnore
        {
            get
            {
                // A new list per access keeps concurrent or repeated reads independent; no state
                // survives between calls.
                var allVariables = new List<string>();

                // The AddRange order sets the order of the returned array: local groups and helper
                // lists first, then the rule-owned names.
                allVariables.AddRange(DeploymentVariablesSupportedInV2);
                allVariables.AddRange(MiscellaneousVariablesSupportedByThePipeline);
                allVariables.AddRange(MiscellaneousVariablesIgnoredByThePipeline);
                allVariables.AddRange(ActionVariablesSupportedInV2);
                allVariables.AddRange(StepVariablesSupportedInV2);
                allVariables.AddRange(ActionPackageVariablesSupportedInV2);
                // This list is declared as IReadOnlyList, and AddRange accepts it as an enumerable
                // just like the arrays.
                allVariables.AddRange(KnownCalamariVariables.VariablesPassedToCalamariIgnoredByThePipeline);
                allVariables.AddRange(IgnoredAwsVariables.AwsVariablesToIgnore);
                allVariables.AddRange(IgnoredVariablesThatShowUpBecauseOfAutoDeployments.VariablesToIgnore);
                allVariables.AddRange(TentacleCurrentDeploymentVariables);
                allVariables.AddRange(IgnoredModuleVariables.VariablesToIgnore);
                allVariables.AddRange(IgnoredAzureVariables.AzureVariablesToIgnore);
                allVariables.AddRange(IgnoredGcpVariables.GcpVariablesToIgnore);
                allVariables.AddRange(IgnoredPowerShellVariables.PowerShellVariablesToIgnore);
                allVariables.AddRange(IgnoredIisVariables.IISVariablesToIgnore);
                allVariables.AddRange(IgnoredAccountVariables.AccountVariablesToIgnore);
                allVariables.AddRange(IgnoredDockerVariables.DockerVariablesToIgnore);
                allVariables.AddRange(IgnoredJavaVariables.JavaVariablesToIgnore);
                allVariables.AddRange(IgnoredWindowsServiceVariables.WindowsServiceVariablesToIgnore);
                allVariables.AddRange(IgnoredImportCertificateVariables.ImportCertificateVariablesToIgnore);
                allVariables.AddRange(IgnoredNginxVariables.NginxVariablesToIgnore);
                allVariables.AddRange(IgnoredVhdVariables.VhdVariablesToIgnore);
                allVariables.AddRange(IgnoredTomcatVariables.TomcatVariablesToIgnore);
                allVariables.AddRange(IgnoredWildflyVariables.WildflyVariablesToIgnore);
                allVariables.AddRange(IgnoredKubernetesVariables.KubernetesVariablesToIgnore);
                allVariables.AddRange(IgnoredTerraformVariables.TerraformVariablesToIgnore);
                allVariables.AddRange(IgnoredHealthCheckVariables.HealthCheckVariablesToIgnore);
                allVariables.AddRange(IgnoredEmailVariables.EmailVariablesToIgnore);
                // The helper classes above each supply their own technology-specific list, so
                // adding a name for one technology means editing that helper rather than this
                // method.
                allVariables.AddRange(IgnoredSlugVariables.SlugVariablesToIgnore);

                // Each compatibility rule publishes the variables it examines, and appending them
                // here means a rule's variables join this list automatically when the rule's own
                // list changes. A new rule class is only included if a matching AddRange line is
                // added below.
                allVariables.AddRange(ExecutionTimeoutFeatureInUseV2CompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(RunsOnTargetV2PipelineRuleInformation.VariablesCheckedByThisRule);
                allVariables.AddRange(TenantsV2PipelineCompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(BypassMutexV2InformationRule.VariablesCheckedByThisRule);
                allVariables.AddRange(ExecutionConcurrencyInformationalRule.VariablesCheckedByThisRule);
                allVariables.AddRange(RawScriptingV2CompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(DeployAReleaseStepCompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(AccountsInUseV2PipelineCompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(AutoDeployInUseV2PipelineCompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(CustomScriptsV2CompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(AutoRetryFeatureInUseV2CompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(ServerTaskIsNotRunningInAContainerCompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(JiraServiceDeskChangeRequestStepCompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(ManualInterventionV2CompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(RunsOnCalvaDorV2PipelineCompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(UnsupportedEnvironmentTypesUsedV2PipelineCompatibilityRule.VariablesCheckedByThisRule);
                allVariables.AddRange(CloudTargetDiscoveryInUseV2PipelineCompatibilityRule.VariablesCheckedByThisRule);
                // The last source appended; names from any rule not listed in this block are
                // absent from the result.
                allVariables.AddRange(GuidedFailureV2CompatibilityRule.VariablesCheckedByThisRule);

                // ToArray copies the list, so a caller that modifies the returned array cannot
                // alter the static arrays or the result seen by other callers.
                return allVariables.ToArray();
            }
        }
    }
}
