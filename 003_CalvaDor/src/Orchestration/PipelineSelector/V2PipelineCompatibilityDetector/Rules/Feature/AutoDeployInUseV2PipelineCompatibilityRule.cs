/*
 * Decides whether a server task's project triggers count against running it on the V2 pipeline. It
 * loads every trigger of the task's project, flags an auto-deploy trigger when the task is a
 * deployment, and separately records the distinct trigger types in use as information. A feature
 * toggle, read on each call, decides whether the auto-deploy finding is only information or an
 * incompatibility. Tasks with no project id get a result with empty lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.FeatureToggles;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature
{
    public class AutoDeployInUseV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
    {
        /// <summary>
        /// Names of the trigger id and name special variables tied to this rule; the detection
        /// method below does not read them.
        /// </summary>
        public static readonly IReadOnlyList<string> VariablesCheckedByThisRule = new[]
        {
            SpecialVariables.Deployment.Trigger.Id,
            SpecialVariables.Deployment.Trigger.Name
        };

        private readonly IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore;
        private readonly AllowAutoDeploymentsOnResilientPipelineFeatureToggle allowAutoDeploymentsOnResilientPipelineFeatureToggle;

        public AutoDeployInUseV2PipelineCompatibilityRule(IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore, AllowAutoDeploymentsOnResilientPipelineFeatureToggle allowAutoDeploymentsOnResilientPipelineFeatureToggle)
        {
            this.projectTriggerDocumentStore = projectTriggerDocumentStore;
            this.allowAutoDeploymentsOnResilientPipelineFeatureToggle = allowAutoDeploymentsOnResilientPipelineFeatureToggle;
        }

        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
        {
            // Enabled means auto-deploy triggers are reported only as information, so this branch
            // never adds an incompatibility.
            if (await allowAutoDeploymentsOnResilientPipelineFeatureToggle.IsEnabled(cancellationToken))
            {
                var ruleInformation = new List<RuleInformation>();
                if (serverTask.ProjectId != null)
                {
                    // Holds every trigger of the project, whatever its type; the auto-deploy check
                    // comes after the query.
                    var autoDeployProjectTriggers =
                        (await projectTriggerDocumentStore
                            .Query()
                            .Where(projectTrigger => projectTrigger.ProjectId == serverTask.ProjectId)
                            .ToListAsync(cancellationToken));

                    // Both conditions must hold, so a project with an auto-deploy trigger is not
                    // flagged for a task that is not a deployment.
                    if (autoDeployProjectTriggers.Any(trigger => trigger.TriggerType == TriggerTypes.AutoDeploy) && serverTask.IsDeployment())
                    {
                        ruleInformation.Add(RuleInformation.Create(EEPSFeatures.ProjectTrigger(TriggerTypes.AutoDeploy), "Auto Deploy project triggers are incompatible."));
                    }

                    // Duplicate types collapse and null types are dropped; for example, types
                    // AutoDeploy, AutoDeploy, null and X become AutoDeploy and X.
                    var allProjectTriggersOfProject = autoDeployProjectTriggers.Select(trigger => trigger.TriggerType).Distinct().WhereNotNull();
                    var foundProjectTriggersOfProject = allProjectTriggersOfProject.Select(EEPSFeatures.ProjectTrigger).ToArray();
                    // A project with no triggers, or only null-typed ones, adds no information
                    // entry.
                    if (foundProjectTriggersOfProject.Any())
                    {
                        ruleInformation.Add(RuleInformation.Create(foundProjectTriggersOfProject, "Project triggers are in use on the project."));
                    }
                }

                // Reports no incompatibilities even when an auto-deploy trigger was found, since
                // that finding went into the information list.
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(ruleInformation);
            }
            else
            {
                var incompatibilities = new List<IncompatibilityReason>();
                var ruleInformation = new List<RuleInformation>();
                if (serverTask.ProjectId != null)
                {
                    var autoDeployProjectTriggers =
                        (await projectTriggerDocumentStore
                            .Query()
                            .Where(projectTrigger => projectTrigger.ProjectId == serverTask.ProjectId)
                            .ToListAsync(cancellationToken));

                    // Same test as the enabled branch, but here a match becomes an incompatibility
                    // reason.
                    if (autoDeployProjectTriggers.Any(trigger => trigger.TriggerType == TriggerTypes.AutoDeploy) && serverTask.IsDeployment())
                    {
                        incompatibilities.Add(IncompatibilityReason.Create(EEPSFeatures.ProjectTrigger(TriggerTypes.AutoDeploy), "Auto Deploy project triggers are incompatible."));
                    }

                    var allProjectTriggersOfProject = autoDeployProjectTriggers.Select(trigger => trigger.TriggerType).Distinct().WhereNotNull();
                    var foundProjectTriggersOfProject = allProjectTriggersOfProject.Select(EEPSFeatures.ProjectTrigger).ToArray();
                    // The trigger-types entry is built the same way in both branches and stays
                    // information only.
                    if (foundProjectTriggersOfProject.Any())
                    {
                        ruleInformation.Add(RuleInformation.Create(foundProjectTriggersOfProject, "Project triggers are in use on the project."));
                    }
                }

                // Combines the information and incompatibility lists; the incompatibility list is
                // empty unless the auto-deploy test above matched.
                return V2PipelineCompatibilityRuleResult.From(ruleInformation, incompatibilities);
            }
        }

        public string RuleName() => "AutoDeployInUse";
    }
}
