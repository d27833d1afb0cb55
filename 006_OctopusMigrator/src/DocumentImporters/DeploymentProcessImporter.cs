/*
 * Imports deployment processes, keying each by "$" plus its source id and taking its owner from
 * the document's OwnerId or, failing that, from the id itself. Convert resolves the owner, falling
 * back to ProjectId and throwing when both are absent, then remaps it. For every action of every
 * step it moves deprecated package property names to their current names, converts the deprecated
 * Azure action type, and reports FTP actions as errors outside snapshots. It then remaps the
 * action's environment, channel and tenant-tag references and the id lists held in its properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Variables;
using Octopus.Shared.Util;
using Octopus.Variables.Special;
using Nevermore;

namespace Octopus.Migrator.DocumentImporters
{
    public class DeploymentProcessImporter : ConventionBasedImporter<DeploymentProcess, DeploymentProcessValidator>
    {
        private const string FtpErrorMessage = "FTP package deployment step must be removed from Project before next deployment";

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var owner = source.Json.Value<string>("OwnerId") ?? IdManipulation.OwnerFromDeploymentProcessId(source.SourceId);
            var key = "$" + source.SourceId;
            return new KeyAndOwner
            {
                Key = key,
                OwnerId = owner
            };
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, DeploymentProcess destination)
        {
           
            return destination.Id.ToString();
        }

        protected override DeploymentProcess Convert(ImportedDocument source, ImportContext context, string id, DeploymentProcess existing)
        {
            var deploymentProcess = base.Convert(source, context, id, existing);
            // OwnerId may be absent from the typed model; in that case the raw JSON ProjectId is
            // used, and a process with neither cannot be imported.
            if (deploymentProcess.OwnerId == null)
                deploymentProcess.OwnerId = source.Json.Value<string>("ProjectId");
            if (deploymentProcess.OwnerId == null)
                throw new Exception("No owner for " + source.SourceId);

            deploymentProcess.OwnerId = context.IdentityMap.Remap(deploymentProcess.OwnerId);
            // Snapshot processes are told apart only by "-snapshot-" in the source id, and FTP
            // actions are reported only for processes that are not snapshots.
            var isSnapshot = source.SourceId.Contains("-snapshot-");
            foreach (var step in deploymentProcess.Steps)
            {
                foreach (var action in step.Actions)
                {
                    ReplaceDeprecatedProperties(action.Properties, SpecialVariables.Action.Package.PackageId, SpecialVariables.Action.Package.NuGetPackageId);
                    ReplaceDeprecatedProperties(action.Properties, SpecialVariables.Action.Package.PackageVersion, SpecialVariables.Action.Package.NuGetPackageVersion);
                    ReplaceDeprecatedProperties(action.Properties, SpecialVariables.Action.Package.FeedId, SpecialVariables.Action.Package.NuGetFeedId);

                    // The deprecated Azure action becomes a cloud service action, and the target
                    // roles are removed from both the action and its step.
                    if (action.ActionType == SpecialVariables.Action.Azure.ActionTypeNameForDeprecatedAzureStep)
                    {
                        action.ActionType = SpecialVariables.Action.Azure.CloudServiceActionTypeName;
                        action.Properties.Remove(SpecialVariables.Action.TargetRoles);
                        step.Properties.Remove(SpecialVariables.Action.TargetRoles);
                    }
                    else if(action.ActionType == SpecialVariables.Action.Ftp.ActionTypeName && !isSnapshot)
                    {
                        // The FTP action is kept; it is logged, added to the result errors and
                        // counted under ReplaceStatus.Error.
                        Log.ErrorFormat("  FTP package deployment step must be removed from Project before next deployment");
                        context.Result.AddError(FtpErrorMessage);
                        context.Result.Increment(ReplaceStatus.Error, FtpErrorMessage);
                    }
                    // Must run after the property renames, so a feed id that arrived under the
                    // deprecated NuGet key is remapped under the current FeedId key.
                    ReplaceActionReferences(action, context);
                }
            }
            return deploymentProcess;
        }

        /// <summary>
        /// Example: {NuGetPackageId: "A"} becomes {PackageId: "A"}, while {PackageId: "B",
        /// NuGetPackageId: "A"} becomes {PackageId: "B"}; the current value always wins, and the
        /// deprecated key is removed either way.
        /// </summary>
        private static void ReplaceDeprecatedProperties(PropertiesDictionary properties, string currentVariable, string deprecatedVariable)
        {
            if (!properties.ContainsKey(deprecatedVariable))
                return;

            if (!properties.ContainsKey(currentVariable))
                properties[currentVariable] = properties[deprecatedVariable].Clone();

            properties.Remove(deprecatedVariable);
        }

        private static void ReplaceActionReferences(DeploymentAction action, ImportContext context)
        {
            context.IdentityMap.RemapOptional(action.Environments);
            context.IdentityMap.RemapOptional(action.ExcludedEnvironments);
            context.IdentityMap.RemapOptional(action.Channels);
            context.IdentityMap.RemapOptional(action.TenantTags);

            ReplaceReference(action.Properties, SpecialVariables.Action.Package.FeedId, context);
            ReplaceReference(action.Properties, SpecialVariables.Action.Template.Id, context);
            ReplaceReference(action.Properties, SpecialVariables.Action.Manual.ResponsibleTeamIds, context);
        }

        /// <summary>
        /// Treats the property as a comma-separated id list; for example, "Feeds-1,#{Feed}" remaps
        /// "Feeds-1" and keeps "#{Feed}" as written.
        /// </summary>
        private static void ReplaceReference(PropertiesDictionary properties, string key, ImportContext context)
        {
            PropertyValue value;
            if (!properties.TryGetValue(key, out value)) return;
            // A null value becomes an empty string, and empty entries are dropped, so "a,,b" is
            // rewritten as "a,b".
            var split = (value.Value ?? string.Empty).Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries);
            //Preserve path references
            var replaced = split.Select(part => part.Contains("#{") ? part : context.IdentityMap.RemapOrCurrent(part));
            // The rewritten value keeps the original IsSensitive flag.
            properties[key] = new PropertyValue(String.Join(",", replaced), value.IsSensitive);
        }
    }
}
