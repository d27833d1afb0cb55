/*
 * Brings a deployment action up to date with a target version of its action template. Update first
 * runs three checks: whether existing values need a conversion that is not safe, how newly added
 * parameters get values, and whether removed package references are still used by the project or
 * its channels. If any check fails, Update returns one failure result for the first failing kind,
 * merging the details of every check of that kind. Only when all checks pass does it rewrite
 * properties, replace packages and then mark plaintext values sensitive. AddNewProperties writes
 * values into the action while it checks, so those writes happen before any result is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Variables;
using CalvaDor.Web.Api;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Web.Api.Actions.DeploymentActionUpdate
{
    public class DeploymentActionUpdater
    {
        /// <summary>
        /// Reason text attached to a property whose stored value is sensitive but whose target
        /// parameter is plaintext.
        /// </summary>
        public const string SenstiveToPlainTextConversionReason = "Senstive to Plaintext conversion";
        /// <summary>
        /// Format string filled with the current and target control types when IsConversionSafe
        /// rejects a change.
        /// </summary>
        public const string UsafeControlTypeConversionTemplate = "Unsafe conversion from '{0}' to '{1}'";
        /// <summary>
        /// Reason text used when there is no known current version, so a new parameter may once
        /// have held an empty value.
        /// </summary>
        public const string PropertyMightBeEmptyReason = "Empty value";
        static readonly ILogWithContext log = Shared.Diagnostics.Log.Octopus();

        /// <summary>
        /// The keys of overrides and defaultPropertyValues are parameter names. An override with a
        /// null value removes the property, and any override clears the matching precondition
        /// failure for that parameter.
        /// </summary>
        public DeploymentActionUpdateResult Update(IOctopusQueryExecutor queryExecutor, DeploymentActionToUpdate subject, ActionTemplate targetVersion, ActionTemplateVersion currentVersion = null, Dictionary<string, string> defaultPropertyValues = null, Dictionary<string, string> overrides = null)
        {
            // Allows default values to be set as part of "New" parmater migration 
            defaultPropertyValues = defaultPropertyValues ?? new Dictionary<string, string>();
            // Allows user to provide values for specific properties up front
            overrides = overrides ?? new Dictionary<string, string>();

            var action = subject.Action;
            // ToDictionary throws if the target template has two parameters with the same name.
            var targetVersionParameters = targetVersion.Parameters.ToDictionary(p => p.Name, p => p);
            // Stays null when no current version is given, and the checks treat null as an unknown
            // previous version.
            var currentVersionParameters = currentVersion?.Parameters.ToDictionary(p => p.Name, p => p);

            // Pre-condition checks can also return actionable results which should be communicated back before any results are applied
            var preconditionChecks = new List<DeploymentActionUpdateResult>
            {
                AssertNoUnsafeConverstionRequired(action, targetVersionParameters, currentVersionParameters, overrides),
                AddNewProperties(action, targetVersionParameters, currentVersionParameters, defaultPropertyValues, overrides),
                AssertNoRemovedPackagesInUse(subject, targetVersion, currentVersion)
            };

            // Failure kinds are ranked: removed packages in use come first, then manual merges,
            // then missing defaults. For example, if one check returns ManualMergeRequiredResult
            // and another returns RemovedPackageReferenceInUseResult, only the package usages are
            // reported.
            if (preconditionChecks.OfType<RemovedPackageReferenceInUseResult>().Any())
            {
                return new RemovedPackageReferenceInUseResult(action.Id, preconditionChecks.OfType<RemovedPackageReferenceInUseResult>()
                                                                                            .SelectMany(r => r.Usages)
                                                                                            .ToList());
            }

            if (preconditionChecks.OfType<ManualMergeRequiredResult>().Any())
            {
                return new ManualMergeRequiredResult(action.Id, preconditionChecks.OfType<ManualMergeRequiredResult>()
                                                                                  .SelectMany(r => r.Reasons)
                                                                                  .ToList());
            }

            if (preconditionChecks.OfType<DefaultParameterValuesMissingResult>().Any())
            {
                return new DefaultParameterValuesMissingResult(action.Id, preconditionChecks.OfType<DefaultParameterValuesMissingResult>()
                                                                                            .SelectMany(r => r.ParameterNames)
                                                                                            .ToList());
            }

            // At this point we are as sure as we can be that we won't be able to push invalid data into the action
            SynchronizeProperties(action, targetVersion, overrides);
            // Runs after SynchronizeProperties, so package polyfilling sees the action's updated
            // properties.
            SynchronizePackages(queryExecutor, action, targetVersion);
            // Pushing plaintext into existing secret values would leave a dangling secrets reference so do that as the last step only
            ConvertPlainTextValuesToSensitiveValues(action, targetVersionParameters, currentVersionParameters);
            // The returned result carries only the action id, while the changes have been written
            // to the passed-in action object.
            return new SuccessResult(action.Id);
        }

        /// <summary>
        /// Marks a plaintext value sensitive only when the target parameter is sensitive and the
        /// current version did not already declare it sensitive.
        /// </summary>
        static void ConvertPlainTextValuesToSensitiveValues(DeploymentAction action, Dictionary<string, ActionTemplateParameter> targetVersion, Dictionary<string, ActionTemplateParameter> currentVersion)
        {
            // The keys are copied to an array because the loop removes and re-adds entries in
            // action.Properties.
            foreach (var key in action.Properties.Keys.Intersect(targetVersion.Keys).ToArray())
            {
                var targetProperty = targetVersion[key];
                var existingValue = action.Properties[key];
                if (targetProperty.IsSensitive && !existingValue.IsSensitive && !ContainsSensitiveParameter(currentVersion, key))
                {
                    // The new value keeps the old text and changes only the sensitive flag.
                    var upgradedValue = new PropertyValue(existingValue.Value, true);
                    action.Properties.Remove(key);
                    action.Properties.Add(key, upgradedValue);
                }
            }
        }

        static bool ContainsSensitiveParameter(Dictionary<string, ActionTemplateParameter> parameterByName, string name)
        {
            // A null map means there is no current version, so this returns false and the value
            // can be upgraded.
            return parameterByName != null && parameterByName.TryGetValue(name, out var actionTemplateParameter) && actionTemplateParameter.IsSensitive;
        }

        /// <summary>
        /// Handles parameters that exist in the target but have no property on the action. The
        /// comparison ignores case, so a property named "url" counts as present for a parameter
        /// named "Url".
        /// </summary>
        DeploymentActionUpdateResult AddNewProperties(DeploymentAction action, Dictionary<string, ActionTemplateParameter> targetVersion, Dictionary<string, ActionTemplateParameter> currentVersion, Dictionary<string, string> defaultPropertyValues, Dictionary<string, string> overrides)
        {
            // Get all new parameters
            var newParameters = targetVersion.Keys.Except(action.Properties.Keys, StringComparer.OrdinalIgnoreCase);
            var missingValues = new List<PropertyReason>();
            var parametersWithoutDefaults = new List<string>();
            foreach (var parameterName in newParameters)
            {
                var newParameter = targetVersion[parameterName];
                // With no current version, every new parameter without an override is reported,
                // and nothing is added to the action for it.
                if (currentVersion == null)
                {
                    // If the upgrade is null/0 to something we have no way of knowing whether the property was set and should be empty
                    // User has to go with this knowledge and provide override for the properties they know should be blank
                    if (!overrides.ContainsKey(parameterName))
                    {
                        log.Verbose($"'{parameterName}' property might have been set to an empty value in the past.");
                        missingValues.Add(new PropertyReason(parameterName, PropertyMightBeEmptyReason));
                    }
                }
                else if (!currentVersion.ContainsKey(parameterName))
                {
                    // Otherwise when the property is missing it was added later on to the action template and has to be addressed
                    // Can be overridden with user provided default value
                    if (defaultPropertyValues.TryGetValue(parameterName, out string value))
                    {
                        // A caller-supplied default wins over the template default and takes its
                        // sensitivity from the target parameter.
                        action.Properties.Add(parameterName, new PropertyValue(value, newParameter.IsSensitive));
                    }
                    else
                    {
                        // Alternatively the property might have a defined default value
                        var defaultValue = newParameter.DefaultValue;
                        // When there is no template default and no override, the parameter is
                        // reported. The empty defaultValue is still added below, so the property
                        // exists with no value.
                        if (!defaultValue.HasValue)
                        {
                            // In this case when the parameter is not default value it needs to just be assigned the default value
                            if (overrides.ContainsKey(parameterName))
                            {
                                continue; // No need to communicate back any error in this case, user assumed responsibility for updating the property
                            }

                            log.Verbose($"New '{parameterName}' parameter is missing a default value which needs to be provided by the end user.");
                            parametersWithoutDefaults.Add(parameterName);
                        }

                        // This runs both when the template default has a value and when a missing
                        // default was just reported.
                        action.Properties.Add(parameterName, defaultValue);
                    }
                }
            }

            // Only one of the two lists can be non-empty: missingValues is filled only when
            // currentVersion is null, and parametersWithoutDefaults only when it is not.
            if (missingValues.Any())
            {
                return new ManualMergeRequiredResult(action.Id, missingValues);
            }

            if (parametersWithoutDefaults.Any())
            {
                return new DefaultParameterValuesMissingResult(action.Id, parametersWithoutDefaults);
            }

            return new SuccessResult(action.Id);
        }

        /// <summary>
        /// Checks every property that both the action and the target define. A
        /// sensitive-to-plaintext change needs an override, and so does a control-type change that
        /// IsConversionSafe rejects.
        /// </summary>
        static DeploymentActionUpdateResult AssertNoUnsafeConverstionRequired(DeploymentAction action, Dictionary<string, ActionTemplateParameter> targetVersion, Dictionary<string, ActionTemplateParameter> currentVersion, Dictionary<string, string> overrides)
        {
            // Check that both exist already and see if we'll have to do some manual conversion
            var existingParameters = action.Properties.Keys.Intersect(targetVersion.Keys);
            var reasons = new List<PropertyReason>();
            foreach (var parameterName in existingParameters)
            {
                // The sensitive check uses the action's stored value, not the current template, so
                // it applies even when currentVersion is null.
                if (action.Properties[parameterName].IsSensitive && !targetVersion[parameterName].IsSensitive)
                {
                    if (!overrides.ContainsKey(parameterName))
                    {
                        log.Verbose($"'{parameterName}' property needs to be manually converted from Sensitive to Plaintext value.");
                        reasons.Add(new PropertyReason(parameterName, SenstiveToPlainTextConversionReason));
                    }
                }
                else
                {
                    // Control types can be compared only when the current version declared this
                    // parameter, so without a current version this check is skipped.
                    if (currentVersion != null && currentVersion.ContainsKey(parameterName))
                    {
                        var currentParameterControlType = currentVersion[parameterName].GetControlType();
                        var targetParameterControlType = targetVersion[parameterName].GetControlType();

                        if (!IsConversionSafe(currentParameterControlType, targetParameterControlType))
                        {
                            if (!overrides.ContainsKey(parameterName))
                            {
                                log.Verbose($"'{parameterName}' property needs to be manually converted from {currentParameterControlType} to {targetParameterControlType} type.");
                                var template = string.Format(UsafeControlTypeConversionTemplate, currentParameterControlType, targetParameterControlType);
                                reasons.Add(new PropertyReason(parameterName, template));
                            }
                        }
                    }
                }
            }

            // The cast gives both branches of the conditional the common base type.
            return reasons.Any() ? new ManualMergeRequiredResult(action.Id, reasons) : (DeploymentActionUpdateResult)new SuccessResult(action.Id);
        }

        static DeploymentActionUpdateResult AssertNoRemovedPackagesInUse(
            DeploymentActionToUpdate subject,
            ActionTemplate targetVersion,
            ActionTemplateVersion currentVersion)

        {
            // Without a current version there is no list of packages to compare against, so
            // nothing counts as removed.
            if (currentVersion == null)
            {
                return new SuccessResult(subject.Action.Id);
            }

            // A package counts as removed when no target package has the same Id, compared without
            // regard to case.
            var removedPackageReferences = currentVersion
                                           .Packages
                                           .Where(currentPkg => !targetVersion.Packages.Any(targetPkg => currentPkg.Id.Equals(targetPkg.Id, StringComparison.OrdinalIgnoreCase)))
                                           .ToList();

            var removedPackageReferencesInUse = new List<ActionUpdateRemovedPackageUsage>();
            // Maps each package reference id to the channels whose version rules point at that
            // package on this action. A channel appears once for each rule that references it, so
            // a usage can be reported more than once.
            var channelPackageReferences = subject.Channels
                                                  .SelectMany(channel => channel.Rules, (channel, rule) => new {channel, rule})
                                                  .SelectMany(a => a.rule.DeploymentActionPackages, (a, actionPackageReference) => new {a, actionPackageReference})
                                                  .Where(a => a.actionPackageReference.DeploymentActionId.Equals(subject.Action.Id, StringComparison.OrdinalIgnoreCase))
                                                  .Select(a => new {a, channelPackageReferenceId = new {Channel = a.a.channel, a.actionPackageReference.PackageReferenceId}})
                                                  .GroupBy(a => a.channelPackageReferenceId.PackageReferenceId, a => a.channelPackageReferenceId)
                                                  .ToDictionary(g => g.Key, g => g.Select(v => v.Channel), StringComparer.OrdinalIgnoreCase);
            foreach (var removedPackage in removedPackageReferences)
            {
                // The project's versioning strategy uses a donor package. It counts as a usage
                // only if that package comes from this action and has the removed reference id.
                var donorPackage = subject.Project.VersioningStrategy?.DonorPackage;
                if (donorPackage != null
                    && donorPackage.DeploymentActionId.Equals(subject.Action.Id, StringComparison.OrdinalIgnoreCase)
                    && donorPackage.PackageReferenceId.Equals(removedPackage.Id, StringComparison.OrdinalIgnoreCase))
                {
                    removedPackageReferencesInUse.Add(new ActionUpdateRemovedPackageUsage(GetPackageReferenceName(removedPackage), ActionUpdatePackageUsedBy.ProjectVersioningStrategy, subject.Project.Id, subject.Project.Name));
                }

                // Same test for the release creation strategy, reported with its own usage kind.
                var releaseCreationPackage = subject.Project.ReleaseCreationStrategy?.ReleaseCreationPackage;
                if (releaseCreationPackage != null &&
                    releaseCreationPackage.DeploymentActionId.Equals(subject.Action.Id, StringComparison.OrdinalIgnoreCase)
                    && releaseCreationPackage.PackageReferenceId.Equals(removedPackage.Id, StringComparison.OrdinalIgnoreCase))
                {
                    removedPackageReferencesInUse.Add(new ActionUpdateRemovedPackageUsage(GetPackageReferenceName(removedPackage), ActionUpdatePackageUsedBy.ReleaseCreationStrategy, subject.Project.Id, subject.Project.Name));
                }

                // Adds one usage for each channel entry collected in the map above.
                if (channelPackageReferences.ContainsKey(removedPackage.Id))
                {
                    var channels = channelPackageReferences[removedPackage.Id];
                    removedPackageReferencesInUse.AddRange(channels.Select(channel =>
                                                                               new ActionUpdateRemovedPackageUsage(
                                                                                   GetPackageReferenceName(removedPackage),
                                                                                   ActionUpdatePackageUsedBy.ChannelVersionRules,
                                                                                   channel.Id, channel.Name)));
                }
            }

            return removedPackageReferencesInUse.Any()
                ? new RemovedPackageReferenceInUseResult(subject.Action.Id, removedPackageReferencesInUse)
                : (DeploymentActionUpdateResult)new SuccessResult(subject.Action.Id);
        }

        /// <summary>
        /// Decides whether a value can move between control types without a manual merge. For
        /// example, SingleLineText to Sensitive returns true, while Sensitive to SingleLineText or
        /// Checkbox to SingleLineText returns false.
        /// </summary>
        static bool IsConversionSafe(string currentType, string targetType)
        {
            if (currentType == targetType)
            {
                return true;
            }

            switch (currentType)
            {
                case "SingleLineText":
                    return targetType == "MultiLineText" || targetType == "Sensitive";
                case "MultiLineText":
                    return targetType == "SingleLineText" || targetType == "Sensitive";
            }

            // Any pair of types not listed above, apart from identical ones, needs a manual merge.
            return false;
        }

        /// <summary>
        /// The order matters: remove unknown properties, copy the template's own properties, apply
        /// overrides last so they win, then stamp the template id and version.
        /// </summary>
        static void SynchronizeProperties(DeploymentAction action, ActionTemplate targetVersion, Dictionary<string, string> overrides)
        {
            RemoveObsoleteProperties(action, targetVersion);
            TransferTemplateProperties(action, targetVersion);
            OverrideProperties(action, targetVersion, overrides);
            // A versioned snapshot points at its latest template id, otherwise the template's own
            // id is recorded.
            action.Properties[SpecialVariables.Action.Template.Id] = new PropertyValue(targetVersion is ActionTemplateVersion v ? v.LatestActionTemplateId : targetVersion.Id);
            action.Properties[SpecialVariables.Action.Template.Version] = new PropertyValue(targetVersion.Version.ToString());
        }

        /// <summary>
        /// Single throws if an override key is not exactly one target parameter name. The
        /// comparison is case-sensitive, unlike AddNewProperties.
        /// </summary>
        static void OverrideProperties(DeploymentAction action, ActionTemplate targetVersion, Dictionary<string, string> overrides)
        {
            foreach (var @override in overrides)
            {
                var newParameter = targetVersion.Parameters.Single(p => p.Name == @override.Key);
                if (@override.Value == null)
                {
                    // A null override removes the property instead of storing a null value.
                    action.Properties.Remove(@override.Key);
                }
                else
                {
                    action.Properties[@override.Key] = new PropertyValue(@override.Value, newParameter.IsSensitive);
                }
            }
        }

        /// <summary>
        /// Template properties overwrite the action's values with the same key, except the special
        /// properties that belong to the action.
        /// </summary>
        static void TransferTemplateProperties(DeploymentAction action, ActionTemplate targetVersion)
        {
            // Transfer all properties from target version
            foreach (var key in targetVersion.Properties.Keys)
            {
                if (!IsSpecialProperty(key))
                {
                    // Make sure we don't share the same property, so that deletes are deep-copied
                    action.Properties[key] = targetVersion.Properties[key].Clone();
                }
            }
        }

        /// <summary>
        /// Keeps a property only if it is special, is a template property or is a parameter name in
        /// the target. Everything else is logged and deleted.
        /// </summary>
        static void RemoveObsoleteProperties(DeploymentAction action, ActionTemplate targetVersion)
        {
            var propertiesToRemove = new List<string>();
            var allParameterNames = targetVersion.Properties.Keys.Union(targetVersion.Parameters.Select(p => p.Name)).Distinct().ToArray();
            // Iterates over a copy, and deletions happen after the scan.
            foreach (var property in action.Properties.ToArray())
            {
                if (!IsSpecialProperty(property.Key) && !allParameterNames.Contains(property.Key))
                {
                    propertiesToRemove.Add(property.Key);
                }
            }

            if (propertiesToRemove.Any())
            {
                log.Verbose("The following properties [" + string.Join(",", propertiesToRemove) + "] will be removed from '" + action.Name + "' action because they don't exist " +
                            $"in version '{targetVersion.Version}' of '{targetVersion.Name}' action template.");

                foreach (var propertyName in propertiesToRemove)
                {
                    action.Properties.Remove(propertyName);
                }
            }
        }

        static bool IsSpecialProperty(string name)
        {
            // Target roles, max parallelism and run-on-server are set for each action, so syncing
            // never removes or overwrites them.
            return new[] {SpecialVariables.Action.TargetRoles, SpecialVariables.Action.MaxParallelism, SpecialVariables.Action.RunOnServer}.Contains(name);
        }

        /// <summary>
        /// Rebuilds the action's packages from scratch: it clears them, polyfills a snapshot of the
        /// target with the action, then copies the snapshot's packages across.
        /// </summary>
        static void SynchronizePackages(IOctopusQueryExecutor queryExecutor, DeploymentAction action, ActionTemplate targetVersion)
        {
            action.Packages.Clear();

            // The polyfill works on a snapshot, so the target template object itself is not
            // changed.
            var polyfillVersion = targetVersion.TakeSnapshot();
            DeploymentActionPackageBackwardsCompatibility.PolyfillPackages(queryExecutor, polyfillVersion, action);
            
            foreach (var reference in ((ActionTemplate)polyfillVersion).Packages)
            {
                action.Packages.Add(reference);
            }
        }

        /// <summary>
        /// Falls back to the package id when the reference has no name, for example for an unnamed
        /// primary package.
        /// </summary>
        internal static string GetPackageReferenceName(PackageReference packageReference)
        {
            return string.IsNullOrEmpty(packageReference.Name) ? packageReference.PackageId : packageReference.Name;
        }
    }
}
