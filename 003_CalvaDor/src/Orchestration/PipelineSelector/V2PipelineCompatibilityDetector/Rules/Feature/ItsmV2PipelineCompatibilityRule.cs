/*
 * Decides whether a server task may run on the V2 pipeline when change control from an ITSM
 * integration applies. For tasks with both a project and an environment, it reads ServiceNow and
 * Jira Service Management extension settings for each side. An integration counts only when both
 * the environment settings and the project settings mark it change controlled. Each such hit
 * produces a matching incompatibility reason and an information entry. The feature toggle then
 * decides which list is returned, so turning the toggle on turns the same findings into
 * information only.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Extensibility.HostServices.Model.Environments;
using CalvaDor.Extensibility.HostServices.Model.Projects;
using CalvaDor.Extensibility.JiraServiceManagementIntegration.Metadata;
using CalvaDor.Extensibility.ServiceNowIntegration.Metadata;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature
{
    public class ItsmV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
    {
        /// <summary>
        /// When this toggle reports enabled, change-controlled findings are returned as information
        /// rather than as incompatibilities.
        /// </summary>
        readonly EnableEepsSelectionForItsmFeatureToggle itsmFeatureToggle;
        /// <summary>
        /// Singleton key for an integration's stored settings; the same key is passed to both the
        /// project provider and the environment provider.
        /// </summary>
        const string ServiceNowIntegrationConfigurationStoreSingletonId = "servicenow-integration";
        const string JiraServiceManagementIntegrationConfigurationStoreSingletonId = "jiraservicemanagement-integration";
        readonly IProvideDeploymentEnvironmentSettingsValues environmentExtensionSettingsProvider;
        readonly IProvideProjectSettingsValues projectExtensionSettingsProvider;


        public ItsmV2PipelineCompatibilityRule(IProvideDeploymentEnvironmentSettingsValues environmentExtensionSettingsProvider,
            IProvideProjectSettingsValues projectExtensionSettingsProvider,
            EnableEepsSelectionForItsmFeatureToggle itsmFeatureToggle)
        {
            this.itsmFeatureToggle = itsmFeatureToggle;
            this.environmentExtensionSettingsProvider = environmentExtensionSettingsProvider;
            this.projectExtensionSettingsProvider = projectExtensionSettingsProvider;
        }
        
        public string RuleName()
        {
            return "ItsmNotSupported";
        }
        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
        {
            // The toggle is read before the null checks, so it is awaited even for tasks that then
            // return early.
            var isEnabled = await itsmFeatureToggle.IsEnabled(cancellationToken);

            // A task without a project or without an environment has no pair of settings to
            // compare, so it is reported as compatible here.
            if (serverTask.ProjectId == null)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }
            if (serverTask.EnvironmentId == null)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }
            // The checks below treat a null settings result as the integration not being set up
            // for that project or environment.
            var serviceNowProjectSettings = projectExtensionSettingsProvider.GetSettings<ServiceNowProjectExtensionSettings>(
                ServiceNowIntegrationConfigurationStoreSingletonId,
                serverTask.ProjectId);
            var serviceNowEnvironmentSettings =  environmentExtensionSettingsProvider.GetSettings<ServiceNowEnvironmentExtensionSettings>(
                ServiceNowIntegrationConfigurationStoreSingletonId,
                serverTask.EnvironmentId.Value);
            var jsmProjectSettings = projectExtensionSettingsProvider.GetSettings<JsmProjectExtensionSettings>(
                JiraServiceManagementIntegrationConfigurationStoreSingletonId,
                serverTask.ProjectId);
            var jsmEnvironmentSettings =  environmentExtensionSettingsProvider.GetSettings<JsmEnvironmentExtensionSettings>(
                JiraServiceManagementIntegrationConfigurationStoreSingletonId,
                serverTask.EnvironmentId.Value);
            // Reasons and information are built side by side. The toggle at the end picks which
            // list is returned, and the other is dropped.
            var incompatibilityReasons = new List<IncompatibilityReason>();
            var information = new List<RuleInformation>();
            
            // Both sides must opt in. A change-controlled environment whose project is not change
            // controlled adds nothing, and neither does the reverse.
            if(serviceNowEnvironmentSettings != null && serviceNowProjectSettings != null)
            {
                if (serviceNowEnvironmentSettings.ChangeControlled && serviceNowProjectSettings.ChangeControlled)
                {
                    incompatibilityReasons.Add(IncompatibilityReason.Create(EEPSFeatures.Itsm, "ServiceNow is configured for environment {EnvironmentId} and project {ProjectId}", serverTask.EnvironmentId, serverTask.ProjectId));
                    information.Add(RuleInformation.Create(EEPSFeatures.Itsm, "ServiceNow is configured for environment {EnvironmentId} and project {ProjectId}", serverTask.EnvironmentId, serverTask.ProjectId));
                }    
            }

            // The same two-sided rule applies to Jira Service Management, so a task with both
            // integrations change controlled collects two reasons.
            if (jsmProjectSettings != null && jsmEnvironmentSettings != null)
            {
                if (jsmEnvironmentSettings.ChangeControlled && jsmProjectSettings.ChangeControlled)
                {
                    incompatibilityReasons.Add(IncompatibilityReason.Create(EEPSFeatures.Itsm, "JIRA Service Management is configured for environment {EnvironmentId} and project {ProjectId}", serverTask.EnvironmentId, serverTask.ProjectId));
                    information.Add(RuleInformation.Create(EEPSFeatures.Itsm, "JIRA Service Management is configured for environment {EnvironmentId} and project {ProjectId}", serverTask.EnvironmentId, serverTask.ProjectId));
                }    
            }
            
            // Example: ServiceNow applies and the toggle is off, so one reason is returned as an
            // incompatibility. With the toggle on, the same case falls through and returns its
            // information entry instead.
            if (incompatibilityReasons.Any() && !isEnabled)
            {
                return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(incompatibilityReasons.ToArray());
            }

            // Reached when nothing applied, leaving both lists empty, or when the toggle is on.
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(information);
        }
    }
}
