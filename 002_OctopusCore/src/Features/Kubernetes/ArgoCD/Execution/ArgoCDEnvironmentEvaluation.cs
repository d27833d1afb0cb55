/*
 * Decides, for one Argo CD step, whether a deployment to a given environment should open a pull
 * request and whether it should trigger a sync. One of three From factories reads the commit
 * method, sync mode and two environment lists, from scoped variables, from a variable dictionary
 * plus its action, or from raw action properties. The two Should methods then test an environment
 * against those values. Steps that come from a process template read the environment lists from
 * template-parameter keys instead of the plain keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Execution
{
    public record ArgoCDEnvironmentEvaluation(
        string CommitMethod,
        string SyncMode,
        IList<DeploymentEnvironmentId> PullRequestEnvironments,
        IList<DeploymentEnvironmentId> SyncEnvironments
    )
    {
        /// <summary>
        /// "PullRequest" opens one for every environment, "PerEnvironment" only for listed
        /// environments, and any other value, null included, opens none. A given parent environment
        /// is checked in place of the child, so a child whose parent is listed gets a pull request.
        /// </summary>
        public bool ShouldCreatePullRequest(DeploymentEnvironmentId environmentId, DeploymentEnvironmentId parentEnvironmentId) =>
            CommitMethod switch
            {
                "PullRequest" =>
                    true,
                "PerEnvironment" =>
                    PullRequestEnvironments.Contains(parentEnvironmentId ?? environmentId),
                _ =>
                    false
            };

        /// <summary>
        /// Follows the same pattern: "AllEnvironments" syncs every environment, "PerEnvironment"
        /// syncs only listed ones (parent checked first), and any other mode syncs none.
        /// </summary>
        public bool ShouldTriggerSync(DeploymentEnvironmentId environmentId, DeploymentEnvironmentId parentEnvironmentId) =>
            SyncMode switch
            {
                "AllEnvironments" =>
                    true,
                "PerEnvironment" =>
                    SyncEnvironments.Contains(parentEnvironmentId ?? environmentId),
                _ =>
                    false
            };

        /// <summary>
        /// Commit method and sync mode are kept exactly as Get returns them, with no default
        /// applied here.
        /// </summary>
        public static ArgoCDEnvironmentEvaluation From(IActionAndTargetScopedVariables variables)
        {
            var isFromProcessTemplate = IsFromProcessTemplate(
                variables.GetRaw(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateSlug),
                variables.GetRaw(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateVersion));
            return new ArgoCDEnvironmentEvaluation(
                variables.Get(SpecialVariables.Action.ArgoCD.Git.CommitMethod),
                variables.Get(SpecialVariables.Action.ArgoCD.Sync.Mode),
                variables.GetStrings(GetPullRequestEnvironmentsKey(isFromProcessTemplate)).Select(e => e.ToDeploymentEnvironmentId()).ToArray(),
                variables.GetStrings(GetSyncEnvironmentsKey(isFromProcessTemplate)).Select(e => e.ToDeploymentEnvironmentId()).ToArray()
            );
        }

        public static ArgoCDEnvironmentEvaluation From(Octostache.VariableDictionary variableSet, Model.Projects.DeploymentAction action)
        {
            var isFromProcessTemplate = action.IsFromAnyProcessTemplateStep();
            // Unlike the other factories, this one defaults a missing commit method to
            // DirectCommit and a missing sync mode to AllEnvironments, so an unset step syncs
            // every environment but opens no pull request.
            return new ArgoCDEnvironmentEvaluation(
                variableSet.Get(SpecialVariables.Action.ArgoCD.Git.CommitMethod) ?? "DirectCommit",
                variableSet.Get(SpecialVariables.Action.ArgoCD.Sync.Mode) ?? "AllEnvironments",
                variableSet.GetStrings(GetPullRequestEnvironmentsKey(isFromProcessTemplate)).Select(e => e.ToDeploymentEnvironmentId()).ToArray(),
                variableSet.GetStrings(GetSyncEnvironmentsKey(isFromProcessTemplate)).Select(e => e.ToDeploymentEnvironmentId()).ToArray()
            );
        }

        public static ArgoCDEnvironmentEvaluation From(PropertiesDictionary properties)
        {
            var isFromProcessTemplate = IsFromProcessTemplate(
                GetPropertyValue(properties, SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateSlug),
                GetPropertyValue(properties, SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateVersion));
            var commitMethod = GetPropertyValue(properties, SpecialVariables.Action.ArgoCD.Git.CommitMethod);
            var syncMode = GetPropertyValue(properties, SpecialVariables.Action.ArgoCD.Sync.Mode);
            // Here each list is stored as one comma-separated string. A missing key, or a key with
            // no value, gives an empty list, so "PerEnvironment" then matches no environment.
            var pullRequestEnvironments = GetPropertyValue(properties, GetPullRequestEnvironmentsKey(isFromProcessTemplate))
                ?.Split(",").Select(e => e.ToDeploymentEnvironmentId()).ToArray() ?? [];
            var syncEnvironments = GetPropertyValue(properties, GetSyncEnvironmentsKey(isFromProcessTemplate))
                ?.Split(",").Select(e => e.ToDeploymentEnvironmentId()).ToArray() ?? [];

            return new ArgoCDEnvironmentEvaluation(commitMethod, syncMode, pullRequestEnvironments, syncEnvironments);
        }

        static string GetPullRequestEnvironmentsKey(bool isFromProcessTemplate) =>
            isFromProcessTemplate
                ? SpecialVariables.Action.ArgoCD.PullRequest.EnvironmentsTemplateParameter
                : SpecialVariables.Action.ArgoCD.PullRequest.Environments;

        static string GetSyncEnvironmentsKey(bool isFromProcessTemplate) =>
            isFromProcessTemplate
                ? SpecialVariables.Action.ArgoCD.Sync.EnvironmentsTemplateParameter
                : SpecialVariables.Action.ArgoCD.Sync.Environments;

        /// <summary>
        /// Slug and version must both be non-empty; either one alone does not count as coming from
        /// a template.
        /// </summary>
        static bool IsFromProcessTemplate(string slug, string version) =>
            !string.IsNullOrEmpty(slug) && !string.IsNullOrEmpty(version);

        /// <summary>
        /// Returns null both when the key is absent and when its value is not set.
        /// </summary>
        static string GetPropertyValue(PropertiesDictionary properties, string key) =>
            properties.TryGetValue(key, out var value) && value.HasValue ? value.Value : null;
    }
}
