/*
 * Extension helpers that classify a DeploymentAction from its ActionType and Properties. Fixed
 * lists of action type names decide whether an action runs a script, deploys a package, must
 * download packages on the target or needs an account; every list check ignores case. Several
 * helpers also look at which property keys are present, so an action can qualify without a listed
 * type. IsIisDeploymentType builds on IsPackageAction, and GetAccountIdOrExpression calls
 * RequiresAccount before it decides whether to throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;
using Octopus.Core.Variables;

namespace Octopus.Core.Model.Projects
{
    public static class DeploymentActionExtensions
    {
        /// <summary>
        /// Public so callers can check script types directly; IsActionTypeAScriptActionType matches
        /// against it ignoring case.
        /// </summary>
        public static readonly IReadOnlyList<string> ScriptActionTypes = new[] { SpecialVariables.Action.Script.ActionTypeName, SpecialVariables.Action.Azure.PowerShellActionTypeName, SpecialVariables.Action.Azure.ServiceFabricPowerShellActionTypeName };
        /// <summary>
        /// Action types counted as package deployments even when the action lists no packages.
        /// </summary>
        private static readonly string[] PackageActionTypes =
        {
            SpecialVariables.Action.Package.TransferPackageActionTypeName,
            SpecialVariables.Action.Package.ActionTypeName,
            SpecialVariables.Action.Iis.ActionTypeName,
            SpecialVariables.Action.Azure.CloudServiceActionTypeName,
            SpecialVariables.Action.Azure.WebAppActionTypeName,
            SpecialVariables.Action.Azure.ServiceFabricAppActionTypeName,
            SpecialVariables.Action.Docker.ActionTypeNameForRun,
            SpecialVariables.Action.Docker.ActionTypeNameForCompose,
            SpecialVariables.Action.Tomcat.DeployActionTypeName,
            SpecialVariables.Action.WildFly.DeployActionTypeName
        };

        /// <summary>
        /// A subset of the package types, the two Docker ones, read only by
        /// MustDownloadPackageOnTarget.
        /// </summary>
        private static readonly string[] ActionTypesThatMustDownloadFromTarget =
        {
            SpecialVariables.Action.Docker.ActionTypeNameForRun,
            SpecialVariables.Action.Docker.ActionTypeNameForCompose,
        };

        /// <summary>
        /// Types that need an account whatever their properties.
        /// </summary>
        private static readonly string[] AccountRelatedActionTypes =
        {
             SpecialVariables.Action.Azure.PowerShellActionTypeName
        };

        /// <summary>
        /// Types that need an account only when the AccountId or IsLegacyMode property is present.
        /// </summary>
        private static readonly string[] ConditionalAccountRelatedActionTypes =
        {
            SpecialVariables.Action.Azure.CloudServiceActionTypeName,
            SpecialVariables.Action.Azure.WebAppActionTypeName
        };

        /// <summary>
        /// True when a script body property exists, or when the type is in ScriptActionTypes. An
        /// action with an unlisted type still counts if it has a script body.
        /// </summary>
        public static bool IsScriptAction(this DeploymentAction action)
        {
            return action.Properties.ContainsKey(SpecialVariables.Action.Script.ScriptBody)
                || IsActionTypeAScriptActionType(action.ActionType);
        }

        public static bool IsIisWebsiteDeploymentType(this DeploymentAction action)
        {
            return action.IsIisDeploymentType(SpecialVariables.Action.Iis.DeploymentType.WebSite);
        }

        public static bool IsVirtualDirectoryDeploymentType(this DeploymentAction action)
        {
            return action.IsIisDeploymentType(SpecialVariables.Action.Iis.DeploymentType.VirtualDirectory);
        }

        public static bool IsWebApplicationDeploymentType(this DeploymentAction action)
        {
            return action.IsIisDeploymentType(SpecialVariables.Action.Iis.DeploymentType.WebApplication);
        }

        /// <summary>
        /// Returns false unless the action is the IIS type or any package action, and it also has a
        /// DeploymentType property. The property value is then compared with deploymentType
        /// ignoring case, and a null value matches only a null deploymentType. The IIS type itself
        /// is compared with ==, so that comparison is case-sensitive.
        /// </summary>
        public static bool IsIisDeploymentType(this DeploymentAction action, string deploymentType)
        {
            if (action.ActionType == SpecialVariables.Action.Iis.ActionTypeName || action.IsPackageAction())
            {
                // The deployment type is in the DeploymentType property.
                if (action.Properties.ContainsKey(SpecialVariables.Action.Iis.WebSite.DeploymentType))
                {
                    return string.Equals(action.Properties[SpecialVariables.Action.Iis.WebSite.DeploymentType]?.Value,
                        deploymentType,
                        StringComparison.InvariantCultureIgnoreCase);
                }
            }

            return false;
        }

        public static bool IsActionTypeAScriptActionType(string actionType)
        {
            return ScriptActionTypes.Contains(actionType, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An action with at least one package qualifies whatever its type; otherwise its type must
        /// be in PackageActionTypes.
        /// </summary>
        public static bool IsPackageAction(this DeploymentAction action)
        {
            return action.Packages.Any() || PackageActionTypes.Contains(action.ActionType, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decided only by whether the deploy-release ProjectId property is present, not by the
        /// action type.
        /// </summary>
        public static bool IsDeployReleaseAction(this DeploymentAction action)
        {
            return action.Properties.ContainsKey(SpecialVariables.Action.DeployRelease.ProjectId);
        }

        public static bool MustDownloadPackageOnTarget(this DeploymentAction action)
        {
            return ActionTypesThatMustDownloadFromTarget.Contains(action.ActionType, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: a web app type action with IsLegacyMode but no AccountId returns true through
        /// the third clause, and the same action without either property returns false. AccountId
        /// is already tested first, so the third clause adds only the IsLegacyMode case.
        /// </summary>
        public static bool RequiresAccount(this DeploymentAction action)
        {
            return action.Properties.ContainsKey(SpecialVariables.Action.Azure.AccountId) ||
                AccountRelatedActionTypes.Contains(action.ActionType, StringComparer.OrdinalIgnoreCase) ||
                (ConditionalAccountRelatedActionTypes.Contains(action.ActionType, StringComparer.OrdinalIgnoreCase) && (action.Properties.ContainsKey(SpecialVariables.Action.Azure.AccountId) || action.Properties.ContainsKey(SpecialVariables.Action.Azure.IsLegacyMode)));
        }

        /// <summary>
        /// Returns the AccountId value when it has one. Otherwise it throws ArgumentException
        /// naming the action if no account is needed, or returns that property's Value as it is if
        /// an account is needed.
        /// </summary>
        public static string GetAccountIdOrExpression(this DeploymentAction action)
        {
            if (action.Properties[SpecialVariables.Action.Azure.AccountId].HasValue)
            {
                return action.Properties[SpecialVariables.Action.Azure.AccountId].Value;
            }

            if (!action.RequiresAccount())
                throw new ArgumentException($"The action {action.Name} doesn't require an Account.", nameof(action));

            return action.Properties[SpecialVariables.Action.Azure.AccountId].Value;
        }

        /// <summary>
        /// Reads the template version through the indexer with no ContainsKey guard, unlike
        /// GetActionTemplateId.
        /// </summary>
        public static string GetActionTemplateVersion(this DeploymentAction deploymentAction)
        {
            return deploymentAction.Properties[SpecialVariables.Action.Template.Version].Value;
        }

        /// <summary>
        /// Returns null when the action has no template id property.
        /// </summary>
        public static string GetActionTemplateId(this DeploymentAction deploymentAction)
        {
            return !deploymentAction.Properties.ContainsKey(SpecialVariables.Action.Template.Id)
                ? null : deploymentAction.Properties[SpecialVariables.Action.Template.Id].Value;
        }
    }
}
