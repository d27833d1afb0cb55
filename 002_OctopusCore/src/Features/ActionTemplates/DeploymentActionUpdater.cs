/*
 * Upgrades a deployment action from its current action template version to a target version, or
 * adopts a target when no current version is given. Update first runs three checks over the
 * action's properties and packages and returns a blocking result if any fails. The checks cover
 * unsafe sensitive or control-type conversions, new parameters that need values, and removed
 * packages still referenced by the project's versioning strategy, release creation strategy or
 * channel rules. Only when all pass do the rewriting steps run, in a fixed order: parameter
 * defaults, template properties and inputs, overrides, packages, Git dependencies and sensitivity
 * flags. Caller-supplied overrides let a parameter bypass the checks and are written after
 * template properties, so they win.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Model;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Serialization;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;

namespace Octopus.Core.Features.ActionTemplates
{
    /// <summary>
    /// Holds read-only document stores. The deployment settings and channel stores are used only by
    /// AssertNoRemovedPackagesInUse, and the feed store is passed on to package polyfilling.
    /// </summary>
    public class DeploymentActionUpdater
    {
        /// <summary>
        /// Reason text attached to a ManualMergeRequiredResult when a property holds a sensitive
        /// value but its target parameter is not sensitive.
        /// </summary>
        public const string SenstiveToPlainTextConversionReason = "Senstive to Plaintext conversion";
        /// <summary>
        /// Format for the control-type reason; {0} receives the current version's control type and
        /// {1} the target version's.
        /// </summary>
        public const string UsafeControlTypeConversionTemplate = "Unsafe conversion from '{0}' to '{1}'";
        /// <summary>
        /// Reason used when there is no current version and a target parameter has neither a
        /// matching property nor an override.
        /// </summary>
        public const string PropertyMightBeEmptyReason = "Empty value";

        readonly IReadOnlyDocumentStore<Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;

        public DeploymentActionUpdater(IReadOnlyDocumentStore<Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
                                       IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
                                       IReadOnlyDocumentStore<Feed, string> feedDocumentStore)
        {
            this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.feedDocumentStore = feedDocumentStore;
        }

        /// <summary>
        /// Checks the removed-package result first, then manual merge reasons, then missing
        /// defaults, and returns the first of these found, with entries merged across all three
        /// checks. Otherwise it mutates subject.Action in place and returns SuccessResult.
        /// AddNewProperties already adds properties while checking, so the action can be partly
        /// changed even when a blocking result comes back. ToDictionary throws if a version has two
        /// parameters with the same name.
        /// </summary>
        public DeploymentActionUpdateResult Update(
            DeploymentActionToUpdate subject,
            IActionTemplate targetVersion,
            CalvaDor.MessageContracts.Features.Projects.ProjectId projectId,
            DeploymentSettingsIdentifier deploymentSettingsId,
            ILogger log,
            ActionTemplateVersion currentVersion = null,
            Dictionary<string, string>? defaultPropertyValues = null,
            Dictionary<string, string>? overrides = null
        )
        {
            // Null dictionaries become empty ones, so every later lookup can use ContainsKey and
            // TryGetValue without null checks.
            defaultPropertyValues ??= [];
            overrides ??= [];

            var action = subject.Action;
            var targetVersionParameters = targetVersion.Parameters.ToDictionary(p => p.Name, p => p);
            // Stays null when no current version is supplied. AddNewProperties treats null
            // differently from an empty template: null turns every new parameter into a manual
            // merge reason.
            var currentVersionParameters = currentVersion?.Parameters.ToDictionary(p => p.Name, p => p);

            // A collection expression evaluates all three checks, so every check runs and logs
            // even when an earlier one already fails.
            List<DeploymentActionUpdateResult> deploymentActionUpdateResults =
            [
                AssertNoUnsafeConverstionRequired(action, targetVersionParameters, currentVersionParameters, overrides, log),
                AddNewProperties(action, targetVersionParameters, currentVersionParameters, defaultPropertyValues, overrides, log),
                AssertNoRemovedPackagesInUse(subject, targetVersion, currentVersion, projectId, deploymentSettingsId)
            ];
            // Checked first, so if removed packages are in use, any manual-merge or
            // missing-default results are left out of the answer.
            if (deploymentActionUpdateResults.OfType<RemovedPackageReferenceInUseResult>().Any())
            {
                return new RemovedPackageReferenceInUseResult(action.Id,
                    deploymentActionUpdateResults.OfType<RemovedPackageReferenceInUseResult>().SelectMany(r => r.Usages).ToList());
            }
            // Reasons from every ManualMergeRequiredResult are flattened into one list; this can
            // hold both conversion reasons and possible additions from AddNewProperties.
            if (deploymentActionUpdateResults.OfType<ManualMergeRequiredResult>().Any())
            {
                return new ManualMergeRequiredResult(action.Id,
                    deploymentActionUpdateResults.OfType<ManualMergeRequiredResult>().SelectMany(r => r.Reasons).ToList());
            }
            // Reached only when nothing above blocked; lists new parameters that have neither a
            // default nor a supplied value.
            if (deploymentActionUpdateResults.OfType<DefaultParameterValuesMissingResult>().Any())
            {
                return new DefaultParameterValuesMissingResult(action.Id,
                    deploymentActionUpdateResults.OfType<DefaultParameterValuesMissingResult>().SelectMany(r => r.ParameterNames).ToList());
            }

            // From here the action is mutated. Running before SynchronizeProperties means defaults
            // are compared against the action's values before overrides and template properties
            // are written.
            SynchronizeDefaultValuesOfExistingParameters(action, targetVersionParameters, currentVersionParameters, log);
            SynchronizeProperties(action, targetVersion, overrides, log);
            SynchronizePackages(feedDocumentStore, action, targetVersion, overrides);
            SynchronizeGitDependencies(action, targetVersion);
            // Runs last, so it sees the final property values after overrides and template
            // properties have been written.
            ConvertPlainTextValuesToSensitiveValues(action, targetVersionParameters, currentVersionParameters);
            return new SuccessResult(action.Id);
        }

        /// <summary>
        /// Moves a property to the target's new default only when the parameter exists in both
        /// versions, its default changed, and the action still holds the old default. Example:
        /// current default "5", target default "10", property "5" becomes "10" with the target's
        /// sensitivity; a property of "7" is left alone. Without a current version nothing changes.
        /// </summary>
        static void SynchronizeDefaultValuesOfExistingParameters(DeploymentAction action,
                                                                 Dictionary<string, ActionTemplateParameter> targetVersion,
                                                                 Dictionary<string, ActionTemplateParameter>? currentVersion,
                                                                 ILogger log)
        {
            // Keys come from the target dictionary and are matched against the action's property
            // names ignoring case.
            var updatableParameters = targetVersion.Keys.Intersect(action.Properties.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var propertyName in updatableParameters)
            {
                var parameterFromTargetVersion = targetVersion[propertyName];

                if (currentVersion != null && currentVersion.ContainsKey(propertyName))
                {
                    var parameterFromCurrentVersion = currentVersion[propertyName];

                    //if default value of the parameter changed between versions
                    //and current value matches the default value from the current version then we change current value to the new default value
                    if (!object.Equals(parameterFromCurrentVersion.DefaultValue?.Value, parameterFromTargetVersion.DefaultValue?.Value) &&
                        object.Equals(parameterFromCurrentVersion.DefaultValue?.Value, action.Properties[propertyName].Value))
                    {
                        // Writes under the target parameter's own name and takes sensitivity from
                        // the target. object.Equals treats two null defaults as equal, so a
                        // null-to-null default never counts as changed.
                        action.Properties[parameterFromTargetVersion.Name] =
                            new(parameterFromTargetVersion.DefaultValue?.Value, parameterFromTargetVersion.IsSensitive());
                    }
                }
            }
        }

        /// <summary>
        /// Flags a plain-text property as sensitive when the target parameter is sensitive. When
        /// the current version already declared that parameter sensitive, the value is left as it
        /// is.
        /// </summary>
        static void ConvertPlainTextValuesToSensitiveValues(DeploymentAction action,
                                                            Dictionary<string, ActionTemplateParameter> targetVersion,
                                                            Dictionary<string, ActionTemplateParameter>? currentVersion)
        {
            // ToArray fixes the names before the loop, so the loop does not enumerate the
            // dictionary it edits.
            var stepParameters = action.Properties.Keys.Intersect(targetVersion.Keys).ToArray();

            foreach (var parameterName in stepParameters)
            {
                var targetParameter = targetVersion[parameterName];
                var propertyValue = action.Properties[parameterName];

                if (targetParameter.IsSensitive() && !propertyValue.IsSensitive)
                {
                    if (ContainsSensitiveParameter(currentVersion, parameterName))
                    {
                        continue; //no need to convert if conversion is..well..converting from sensitive to sensitive
                    }

                    // Keeps the existing text and only flips the sensitive flag; the entry is then
                    // replaced under the same name.
                    PropertyValue sensitivePropertyValue = new(propertyValue.Value, true);

                    action.Properties.Remove(parameterName);
                    action.Properties.Add(parameterName, sensitivePropertyValue);
                }
            }
        }

        /// <summary>
        /// False when the map is null, lacks the name, or holds a non-sensitive parameter.
        /// </summary>
        static bool ContainsSensitiveParameter(Dictionary<string, ActionTemplateParameter>? parameterByName, string name)
        {
            return parameterByName != null && parameterByName.TryGetValue(name, out var result) && result.IsSensitive();
        }

        /// <summary>
        /// Handles target parameters that have no matching action property. With no current
        /// version, each one not covered by an override is reported as a possible addition. With a
        /// current version, only parameters absent from it are added: a caller default wins,
        /// otherwise the template default is used, and parameters without a default or override are
        /// reported as missing. Parameters present in the current version but missing from the
        /// action are skipped.
        /// </summary>
        DeploymentActionUpdateResult AddNewProperties(
            DeploymentAction action,
            Dictionary<string, ActionTemplateParameter> targetVersion,
            Dictionary<string, ActionTemplateParameter>? currentVersion,
            Dictionary<string, string> defaultPropertyValues,
            Dictionary<string, string> overrides,
            ILogger log)
        {
            // Except keeps target names whose action property is absent under a case-insensitive
            // comparison, so a property that differs only in case is not treated as new.
            var newParameterNames = targetVersion.Keys.Except(action.Properties.Keys, StringComparer.OrdinalIgnoreCase);

            var possibleAdditions = new List<PropertyReason>();
            var missingDefaultValues = new List<string>();
            foreach (var newParameterName in newParameterNames)
            {
                var parameter = targetVersion[newParameterName];

                if (currentVersion == null)
                {
                    if (!overrides.ContainsKey(newParameterName))
                    {
                        //any new parameter added could mean that the last save process actually saved the default value of a now removed parameter
                        log.Verbose("'{PossibleAddition}' property might have been set to an empty value in the past.", newParameterName);
                        // Nothing is added to the action in this branch; the name only becomes a
                        // manual-merge reason.
                        possibleAdditions.Add(new PropertyReason(newParameterName, PropertyMightBeEmptyReason));
                    }
                }
                else
                {
                    //any new parameter added could mean that the last save process actually saved the default value of a now removed parameter
                    if (!currentVersion.ContainsKey(newParameterName)) //this parameter exists only in the newVersion;
                    {
                        if (defaultPropertyValues.TryGetValue(newParameterName, out var defaultValue)) //if the parameter has a predefined value...
                        {
                            action.Properties.Add(newParameterName, new PropertyValue(defaultValue, parameter.IsSensitive())); //then use it.
                        }
                        else
                        {
                            var defaultParameterValue = parameter.DefaultValue;
                            // A parameter without a default is recorded as missing unless an
                            // override supplies it; with an override the loop moves on and
                            // OverrideProperties writes the value later.
                            if (!defaultParameterValue.HasValue)
                            {
                                if (overrides.ContainsKey(newParameterName))
                                {
                                    continue;
                                }

                                log.Verbose("New '{PossibleAddition}' parameter is missing a default value which needs to be provided by the end user.", newParameterName);
                                missingDefaultValues.Add(newParameterName);
                            }

                            // Reached both when a default exists and right after recording the
                            // name as missing, so the property is added either way, and a later
                            // DefaultParameterValuesMissingResult does not take it back out.
                            action.Properties.Add(newParameterName, defaultParameterValue);
                        }
                    }
                }
            }

            // Checked before missing defaults, so a single call never returns both kinds of
            // result.
            if (possibleAdditions.Any())
            {
                return new ManualMergeRequiredResult(action.Id, possibleAdditions);
            }

            if (missingDefaultValues.Any())
            {
                return new DefaultParameterValuesMissingResult(action.Id, missingDefaultValues);
            }

            return new SuccessResult(action.Id);
        }

        /// <summary>
        /// Examines each property that matches a target parameter. A sensitive value whose target
        /// parameter is plain needs manual conversion; otherwise, if the parameter also exists in
        /// the current version, its control type change must pass IsConversionSafe. An override for
        /// the parameter skips either check. The sensitive-to-plain case is tested first, so a
        /// property that hits it never gets the control-type check.
        /// </summary>
        static DeploymentActionUpdateResult AssertNoUnsafeConverstionRequired(
            DeploymentAction action,
            Dictionary<string, ActionTemplateParameter> targetVersion,
            Dictionary<string, ActionTemplateParameter>? currentVersion,
            Dictionary<string, string> overrides,
            ILogger log)
        {
            // Name matching here uses the default comparer, which is case-sensitive, unlike the
            // case-insensitive matching in AddNewProperties and
            // SynchronizeDefaultValuesOfExistingParameters.
            var existingParameterNames = action.Properties.Keys.Intersect(targetVersion.Keys);

            List<PropertyReason> ManualMergeRequiredAdditionResult = [];
            foreach (var existingParameterName in existingParameterNames)
            {
                if (action.Properties[existingParameterName].IsSensitive && !targetVersion[existingParameterName].IsSensitive())
                {
                    if (overrides.ContainsKey(existingParameterName))
                    {
                        continue;
                    }

                    log.Verbose("'{PropertyNameMatchingParameter}' property needs to be manually converted from Sensitive to Plaintext value.", existingParameterName);
                    ManualMergeRequiredAdditionResult.Add(new PropertyReason(existingParameterName, SenstiveToPlainTextConversionReason));
                }
                else if (currentVersion != null && currentVersion.ContainsKey(existingParameterName))
                {
                    // Both control types come from the parameter definitions of the two versions,
                    // not from the stored property value.
                    var currentControlType = currentVersion[existingParameterName].GetControlType();
                    var targetControlType = targetVersion[existingParameterName].GetControlType();

                    if (!IsConversionSafe(currentControlType, targetControlType))
                    {
                        if (overrides.ContainsKey(existingParameterName))
                        {
                            continue;
                        }

                        log.Verbose("'{PropertyNameMatchingParameter}' property needs to be manually converted from {CurrentType} to {TargetType} type.", existingParameterName, currentControlType, targetControlType);
                        var reason = string.Format(UsafeControlTypeConversionTemplate, currentControlType, targetControlType);
                        ManualMergeRequiredAdditionResult.Add(new(existingParameterName, reason));
                    }
                }
            }

            // An empty list means nothing blocks this check.
            return ManualMergeRequiredAdditionResult.Any()
                ? new ManualMergeRequiredResult(action.Id, ManualMergeRequiredAdditionResult)
                : new SuccessResult(action.Id);
        }

        /// <summary>
        /// Finds packages on the action that no target package replaces, then reports where the
        /// project still refers to each one: the versioning strategy's donor package, the release
        /// creation package, and any channel rule. Runbooks and updates without a current version
        /// skip the check entirely. One removed package can yield several usages, one for each
        /// place that refers to it.
        /// </summary>
        DeploymentActionUpdateResult AssertNoRemovedPackagesInUse(
            DeploymentActionToUpdate subject,
            IActionTemplate targetVersion,
            ActionTemplateVersion? currentVersion,
            CalvaDor.MessageContracts.Features.Projects.ProjectId projectId,
            DeploymentSettingsIdentifier deploymentSettingsId)
        {
            if (currentVersion == null || subject.ProcessType == ProcessType.Runbook)
            {
                return new SuccessResult(subject.Action.Id);
            }

            // A package survives if some target package has the same Id ignoring case. For Git
            // deployment settings only, it also survives when both PackageSelectionMode and
            // PackageParameterName are present on both packages and equal ignoring case. && binds
            // tighter than ||, so the Git test is one alternative to the Id match.
            var removedPackages = subject.Action.Packages.Where(currentPkg => !targetVersion.Packages.Any(targetPkg =>
                // If the IDs match then this `currentPkg` has survived
                currentPkg.Id.Equals(targetPkg.Id, StringComparison.OrdinalIgnoreCase) ||
                deploymentSettingsId.Type == DeploymentSettingsIdentifierType.Git && // On the Project side lets split the logic by git and DB because we want to compare the properties only when Git is involved
                SamePropertyValue(SpecialVariables.Action.Package.PackageSelectionMode, currentPkg, targetPkg) && // Its possible that in the target we remove the package selection mode (thus it was always set to specific), in that we ignore it.
                SamePropertyValue(SpecialVariables.Action.Package.PackageParameterName, currentPkg, targetPkg) // Only concerned with 'same package name' when we're in Git mode
            )).ToList();

            // Prefers the reference's Name for messages and falls back to PackageId when Name is
            // null or empty.
            string PackageReferenceDescription(PackageReference packageReference)
            {
                if (string.IsNullOrEmpty(packageReference.Name))
                {
                    return packageReference.PackageId;
                }

                return packageReference.Name;
            }

            var usages = new List<ActionUpdateRemovedPackageUsage>();
            // Get the deployment settings via the document store and directly as synchronous. Going through the HTML resource resulted in persistence sync exceptions
            var deploymentSettings = deploymentSettingsDocumentStore.GetAsync(deploymentSettingsId, CancellationToken.None).AsSync();
            // Channels are loaded once for the project and reused for every removed package.
            var channels = channelDocumentStore.GetForProjectAsync(projectId, CancellationToken.None).AsSync();
            foreach (var removedPackage in removedPackages)
            {
                // Deployment settings may be null, in which case the donor-package check is
                // skipped.
                var donorPackage = deploymentSettings?.VersioningStrategy.DonorPackage;
                if (donorPackage != null && subject.Action.IsMatch(donorPackage.DeploymentActionId) && removedPackage.IsMatch(donorPackage.PackageReferenceId))
                {
                    usages.Add(new ActionUpdateRemovedPackageUsage(
                        PackageReferenceDescription(removedPackage),
                        ActionUpdatePackageUsedBy.ProjectVersionStrategy,
                        subject.Project.Id,
                        subject.Project.Name
                    ));
                }

                // If the release creation strategy is absent, the null-conditional yields null and
                // this usage is skipped.
                var releaseCreationPackage = subject.Project.ReleaseCreationStrategy?.ReleaseCreationPackage;
                if (releaseCreationPackage != null && subject.Action.IsMatch(releaseCreationPackage.DeploymentActionId) &&
                    removedPackage.IsMatch(releaseCreationPackage.PackageReferenceId))
                {
                    usages.Add(new ActionUpdateRemovedPackageUsage(
                        PackageReferenceDescription(removedPackage),
                        ActionUpdatePackageUsedBy.ProjectReleaseCreationStrategy,
                        subject.Project.Id,
                        subject.Project.Name
                    ));
                }

                // A channel is reported when any of its rules lists this package reference; only
                // the package reference id of each rule entry is matched.
                foreach (var channel in channels)
                {
                    if (channel.Rules.SelectMany(r => r.DeploymentActionPackages)
                        .Any(p => removedPackage.IsMatch(p.PackageReferenceId)))
                    {
                        usages.Add(new ActionUpdateRemovedPackageUsage(
                            PackageReferenceDescription(removedPackage),
                            ActionUpdatePackageUsedBy.ChannelRule,
                            channel.Id,
                            channel.Name
                        ));
                    }
                }
            }
            if (usages.Any())
            {
                return new RemovedPackageReferenceInUseResult(subject.Action.Id, usages);
            }

            return new SuccessResult(subject.Action.Id);
        }

        /// <summary>
        /// False unless both references carry the property; the values are then compared ignoring
        /// case, so "abc" and "ABC" count as the same.
        /// </summary>
        internal static bool SamePropertyValue(string propertyName, PackageReference currentPkg, PackageReference targetPkg) =>
            currentPkg.Properties.TryGetValue(propertyName, out var currentModeVal) && targetPkg.Properties.TryGetValue(propertyName, out var targetModeVal) && currentModeVal.Equals(targetModeVal, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The same type is always safe. SingleLineText may become MultiLineText or Sensitive, and
        /// MultiLineText may become SingleLineText or Sensitive. Any other change, such as
        /// Sensitive back to SingleLineText, is unsafe.
        /// </summary>
        static bool IsConversionSafe(string currentType, string targetType)
        {
            if (currentType == targetType)
            {
                return true;
            }

            if (currentType == ControlType.SingleLineText.Value)
            {
                return targetType == ControlType.MultiLineText.Value || targetType == ControlType.Sensitive.Value;
            }

            return currentType == ControlType.MultiLineText.Value &&
                   (targetType == ControlType.SingleLineText.Value || targetType == ControlType.Sensitive.Value);
        }

        /// <summary>
        /// Removes obsolete keys, copies template properties and inputs, and applies overrides
        /// after the template properties, so an override replaces a template value with the same
        /// key. The template id and version are stamped last.
        /// </summary>
        static void SynchronizeProperties(DeploymentAction action, IActionTemplate targetVersion, Dictionary<string, string> overrides, ILogger log)
        {
            //order of execution is important;
            RemoveObsoleteProperties(action, targetVersion, log);
            TransferTemplateProperties(action, targetVersion);

            TransferTemplateInputs(action, targetVersion);

            OverrideProperties(action, targetVersion, overrides);

            // For an ActionTemplateVersion the recorded id is LatestActionTemplateId rather than
            // the version's own Id; both values are stored as non-sensitive.
            action.Properties[SpecialVariables.Action.Template.Id] =
                new PropertyValue((targetVersion is ActionTemplateVersion version ? version.LatestActionTemplateId : targetVersion.Id), false);
            action.Properties[SpecialVariables.Action.Template.Version] = new PropertyValue(targetVersion.Version.ToString(), false);
        }

        /// <summary>
        /// Each override key must name exactly one target parameter, or Single throws. A null value
        /// removes the property; otherwise the value is stored with the parameter's sensitivity.
        /// </summary>
        static void OverrideProperties(DeploymentAction action, IActionTemplate targetVersion, Dictionary<string, string> overrides)
        {
            foreach (var @override in overrides)
            {
                var paramater = targetVersion.Parameters.Single(p => p.Name == @override.Key);
                if (@override.Value == null)
                {
                    action.Properties.Remove(@override.Key);
                }
                else
                {
                    action.Properties[@override.Key] = new PropertyValue(@override.Value, paramater.IsSensitive());
                }
            }
        }

        /// <summary>
        /// Copies every template property that is not execution-time-only, overwriting any action
        /// value with the same key. DeepClone keeps the action from sharing property objects with
        /// the template.
        /// </summary>
        static void TransferTemplateProperties(DeploymentAction action, IActionTemplate targetVersion)
        {
            foreach (var propertyKey in targetVersion.Properties.Keys)
            {
                if (!ActionTemplatePropertyHelpers.IsExecutionOnlyTimeProperty(propertyKey))
                {
                    action.Properties[propertyKey] = targetVersion.Properties[propertyKey].DeepClone();
                }
            }
        }

        /// <summary>
        /// Only templates built from a step package carry inputs; for all others the action's
        /// existing Inputs and StepPackageVersion are kept.
        /// </summary>
        static void TransferTemplateInputs(DeploymentAction action,
                                           IActionTemplate targetVersion)
        {
            if (!targetVersion.IsFromStepPackage())
            {
                return;
            }

            action.Inputs = targetVersion.Inputs;
            action.StepPackageVersion = targetVersion.StepPackageVersion;
        }

        /// <summary>
        /// A property is obsolete when it is not execution-time-only and its key is neither a
        /// template property nor a parameter name of the target version. Keys are compared with
        /// case-sensitive string equality.
        /// </summary>
        static void RemoveObsoleteProperties(DeploymentAction action, IActionTemplate targetVersion, ILogger logger)
        {
            var obsoleteProperties = new List<string>();

            var existingActionTemplateProperties = targetVersion.Properties.Keys.Union(targetVersion.Parameters.Select(p => p.Name)).Distinct().ToArray();

            foreach (var property in action.Properties.ToArray())
            {
                if (!ActionTemplatePropertyHelpers.IsExecutionOnlyTimeProperty(property.Key)
                    && !existingActionTemplateProperties.Contains(property.Key))
                {
                    obsoleteProperties.Add(property.Key);
                }
            }

            // Removal happens only after the whole list is built and logged.
            if (obsoleteProperties.Any())
            {
                logger.Verbose("The following properties [{PropertiesToRemove}] will be removed from '{ActionName}' action because they don't exist in version '{TargetVersion}' of '{TargetVersionName}' action template.",
                    string.Join(",", obsoleteProperties),
                    action.Name,
                    targetVersion.Version,
                    targetVersion.Name);

                foreach (var propertyName in obsoleteProperties)
                {
                    action.Properties.Remove(propertyName);
                }
            }
        }

        /// <summary>
        /// Replaces the action's packages with the target's. The list is cleared, a deep copy of
        /// the target gets package-parameter values and overrides applied, PolyfillPackages runs on
        /// that copy with the action, and the copy's packages are then added to the action.
        /// </summary>
        static void SynchronizePackages(IReadOnlyDocumentStore<Feed, string> feedDocumentStore, DeploymentAction action, IActionTemplate targetVersion, IDictionary<string, string> overrides)
        {
            action.Packages.Clear();

            var targetVersionWithDeprecatedPackageReferenceForParameters = targetVersion.DeepClone(); // clone to not modify underlying objects

            SynchronizePackagesWithPackageParameters(action, targetVersionWithDeprecatedPackageReferenceForParameters, overrides);

            // Runs after package parameters are resolved, so it receives the copy that already
            // holds the resolved PackageId and FeedIdOrName.
            DeploymentActionPackageBackwardsCompatibility.PolyfillPackages(feedDocumentStore, targetVersionWithDeprecatedPackageReferenceForParameters, action);

            foreach (var package in targetVersionWithDeprecatedPackageReferenceForParameters.Packages)
            {
                action.Packages.Add(package);
            }
        }

        /// <summary>
        /// Fills in package references that are bound to a package parameter. For each package that
        /// names a parameter with a "Package" display control type, the action's value for that
        /// parameter is read as JSON and its PackageId and FeedIdOrName are copied onto the
        /// package. Non-null overrides for package parameters are then applied the same way.
        /// Finally the primary package's id and feed are written into the action's properties.
        /// </summary>
        static void SynchronizePackagesWithPackageParameters(DeploymentAction action, IActionTemplate targetVersion, IDictionary<string, string> overrides)
        {
            foreach (var package in targetVersion.Packages)
            {
                if (package.Properties.TryGetValue(SpecialVariables.Action.Package.PackageParameterName, out string packageParameterName) && !string.IsNullOrEmpty(packageParameterName))
                {
                    // Single throws unless exactly one target parameter has the bound name.
                    var parameter = targetVersion.Parameters.Single(p => p.Name == packageParameterName);
                    if (parameter.DisplaySettings.ContainsKey(ControlTypeDisplayExtensionMethods.DisplaySettingsKey)
                        && parameter.DisplaySettings[ControlTypeDisplayExtensionMethods.DisplaySettingsKey] == "Package"
                        && action.Properties.TryGetValue(packageParameterName, out var paramValue))
                    {
                        try
                        {
                            // A value that cannot be deserialized is caught and leaves the package
                            // as the template defined it.
                            PackageReference? pkg = JsonConvert.DeserializeObject<PackageReference>(paramValue.Value, JsonSerialization.GetBasicWebResponseSerializerSettings());
                            // A value that deserializes to null, such as the JSON literal null,
                            // also leaves the package unchanged.
                            if (pkg is null)
                                continue;

                            package.PackageId = pkg.PackageId;
                            package.FeedIdOrName = pkg.FeedIdOrName;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            //Overrides are used by a process that replaces an action template in a step. This replacement can be triggered as a batch for multiple steps/runbooks.
            //If any of these processes also migrate any FR, then the override will contain the stale package value that was fetched when the dialog was opened and it can be hours old.
            //This is okay, as we will resolve packages as usual when publishing.
            //What we need to do at this point, is ensure that we copy over the package parameter value from the overrides to our packages collection.
            foreach (var @override in overrides)
            {
                // A null override removes the property in OverrideProperties, so there is no
                // package value to apply here.
                if (@override.Value == null)
                    continue;

                // As in OverrideProperties, every override key must match exactly one target
                // parameter, including keys for non-package parameters.
                var parameter = targetVersion.Parameters.Single(p => p.Name == @override.Key);
                if (parameter.DisplaySettings.ContainsKey(ControlTypeDisplayExtensionMethods.DisplaySettingsKey)
                    && parameter.DisplaySettings[ControlTypeDisplayExtensionMethods.DisplaySettingsKey] == "Package")
                {
                    // Only the first package bound to this parameter receives the override.
                    var pkg = targetVersion.Packages.FirstOrDefault(p => p.Properties.ContainsKey(SpecialVariables.Action.Package.PackageParameterName) && p.Properties[SpecialVariables.Action.Package.PackageParameterName] == parameter.Name);
                    if (pkg != null)
                    {
                        try
                        {
                            PackageReference overridenPackageReference = JsonConvert.DeserializeObject<PackageReference>(@override.Value, JsonSerialization.GetBasicWebResponseSerializerSettings());
                            if (overridenPackageReference is null)
                                continue;

                            pkg.PackageId = overridenPackageReference.PackageId;
                            pkg.FeedIdOrName = overridenPackageReference.FeedIdOrName;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Both the id and the feed are upserted as plain values; the feed is written as null
            // when the primary package has no FeedIdOrName.
            if (targetVersion.Packages.HasPrimaryPackage)
            {
                // SyncPrimaryPackageProperties() shouldn't ever receive null for its 3rd argument (2nd argument is spec'd const)
                // However - since we try to prevent steps from being saved without a primary package - there is a high likelihood
                // that existing data has steps that are "malformed" and will hit NPEs when this code runs.
                SyncPrimaryPackageProperties(action.Properties, SpecialVariables.Action.Package.PackageId, targetVersion.Packages.PrimaryPackage.PackageId);
                SyncPrimaryPackageProperties(action.Properties, SpecialVariables.Action.Package.FeedId, targetVersion.Packages.PrimaryPackage.FeedIdOrName?.Value);
            }
        }

        /// <summary>
        /// Sets the property if present and adds it otherwise, in both cases as non-sensitive.
        /// </summary>
        static void SyncPrimaryPackageProperties(PropertiesDictionary properties, string variable, string value)
        {
            if (properties.ContainsKey(variable))
            {
                properties[variable] = new PropertyValue(value, false);
            }
            else
            {
                properties.Add(variable, new PropertyValue(value, false));
            }
        }

        /// <summary>
        /// Replaces the action's Git dependencies wholesale with the target's list, dropping any
        /// the action had before.
        /// </summary>
        static void SynchronizeGitDependencies(DeploymentAction action, IActionTemplate targetVersion)
        {
            action.GitDependencies.Clear();
            action.GitDependencies.AddRange(targetVersion.GitDependencies);
        }
    }
}
