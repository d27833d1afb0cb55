/*
 * Rewrites stored JSON so that settings which pointed at a deployment step by ID now point at a
 * specific package of that step's action. For each project row it loads the project's single
 * unfrozen deployment process, and projects without one are left untouched. Channel version rules
 * are converted first and written back as they are produced. Then the project's release creation
 * and versioning strategy blocks are converted inside the deserialized project object, which is
 * serialized and written once. Each lookup resolves an action ID against the process's steps and
 * picks a package: the named one, the unnamed one, or else the first one, with a warning logged
 * when none can be found.
 */
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

/// <summary>
/// Runs once as an upgrade script through Execute. The fetch and update methods are virtual, so a
/// subclass can supply rows and capture writes while the static conversion methods stay the same.
/// </summary>
public class Script0127MigrateStepPackageReferences : DbCommandUpgradeScript
{
    /// <summary>
    /// The same settings are used both to read row JSON into dynamic tokens and to write converted
    /// objects back, so reads and writes follow one set of conventions.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
    /// <summary>
    /// Stands in for any absent collection (rules, actions, steps, packages) so loops and LINQ
    /// calls see an empty sequence instead of null; it is only enumerated and never added to.
    /// </summary>
    private static readonly JArray EmptyArray = new();

    /// <summary>
    /// Each warning template ends with a space so a specific reason can be appended as a following
    /// sentence; {0} is the project name.
    /// </summary>
    private const string ReleaseCreationWarningMessage = "Automatic Release Creation for project '{0}' could not be migrated, and will have to be reconfigured manually. ";
    /// <summary>
    /// Here {0} is the channel name and {1} the project name.
    /// </summary>
    private const string ChannelVersionRuleWarningMessage = "Channel Version Rules for channel '{0}' of project '{1}' could not be migrated, and will have to be reconfigured manually.  ";
    private const string ProjectVersioningStrategyWarningMessage = "Versioning Strategy for project '{0}' could not be migrated, and will have to be reconfigured manually. ";

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        log.LogInformation("Converting references to deployment-steps (where the step is assumed to be 1:1 with a package) to use DeploymentActionPackage");

        // The total is used only for the long-run notice and the progress messages.
        var count = commandFactory.ExecuteScalar<int>($"SELECT COUNT(*) FROM [dbo].[Project]");
        if (count > 1000)
        {
            log.LogInformation($"Processing {count} projects, this may take some time...");
        }

        // Counts every project, including those skipped for lack of a process, so progress
        // reflects position in the project list.
        var processedCount = 0;
        foreach (var projectRecord in FetchProjectRecords(commandFactory))
        {
            processedCount++;
            // Deserializing a JSON object without a target type yields a JObject, which the
            // strategy methods later receive as their JObject parameter and modify in place.
            dynamic project = JsonConvert.DeserializeObject(projectRecord.Json, JsonSettings);

            // When a project has no unfrozen process, neither its channels nor its own row are
            // written.
            var deploymentProcessRecord = FetchDeploymentProcessRecord(commandFactory, projectRecord.Id);
            if (deploymentProcessRecord != null)
            {
                dynamic deploymentProcess = JsonConvert.DeserializeObject(deploymentProcessRecord.Json, JsonSettings);

                // MigrateChannelVersionRules is lazy, so channels are converted only as the loop
                // below pulls them. The lambda closes over this project's process, so rule
                // references resolve against this project's actions only.
                var channelRecords = MigrateChannelVersionRules(
                    FetchChannels(commandFactory, projectRecord.Id),
                    projectRecord.Name,
                    actionId => GetDeploymentAction(deploymentProcess, actionId),
                    log);

                // A record is yielded after each rule, carrying the channel JSON with every rule
                // converted so far. A channel with two rules is therefore written twice, the
                // second time in its final form, and a channel with no rules is not written.
                foreach (var channelRecord in channelRecords)
                {
                    UpdateJson(commandFactory, "Channel", channelRecord.Id, channelRecord.Json);
                }
                
                MigrateReleaseCreationStrategy(
                    project,
                    projectRecord.Name,
                    deploymentProcess,
                    log);
                MigrateProjectVersioningStrategy(
                    project,
                    projectRecord.Name,
                    deploymentProcess,
                    log);

                // The project is written whenever a process exists, even if neither strategy block
                // was present and the JSON changes only by reserialization.
                string modifiedProjectJson = JsonConvert.SerializeObject(project, JsonSettings);
                UpdateJson(commandFactory, "Project", projectRecord.Id, modifiedProjectJson);

                // This check sits inside the process branch, so when the count reaches a multiple
                // of 100 on a skipped project, nothing is logged.
                if (processedCount % 100 == 0)
                {
                    log.LogInformation("Processed {0} of {1} projects", processedCount, count);
                }
            }
        }
    }

    /// <summary>
    /// Reads every project's Id, Name and JSON by column position, in the order selected.
    /// </summary>
    protected virtual IEnumerable<DataRecord> FetchProjectRecords(Func<IDbCommand> commandFactory)
    {
        return
            commandFactory.Execute($"SELECT [Id], [Name], [JSON] FROM [dbo].[Project]")
                .Select(x => new DataRecord
                {
                    Id = (string)x[0],
                    Name = (string)x[1],
                    Json = (string)x[2]
                });
    }

    /// <summary>
    /// Returns the project's one unfrozen process, or null when there is none; SingleOrDefault
    /// throws if more than one row matches. Name stays unset because only Id and JSON are selected.
    /// </summary>
    protected virtual DataRecord FetchDeploymentProcessRecord(Func<IDbCommand> commandFactory, string projectId)
    {
        return
            commandFactory.Execute($"SELECT [Id], [JSON] FROM [dbo].[DeploymentProcess] WHERE [OwnerId] = '{EscapeSqlString(projectId)}' AND [IsFrozen] = 0")
                .Select(x => new DataRecord
                {
                    Id = (string)x[0],
                    Json = (string)x[1]
                }).SingleOrDefault();
    }

    /// <summary>
    /// The project ID is embedded in the query text, which is why it passes through EscapeSqlString
    /// first.
    /// </summary>
    protected virtual IEnumerable<DataRecord> FetchChannels(Func<IDbCommand> commandFactory, string projectId)
    {
        return
            commandFactory.Execute($"SELECT [Id], [Name], [JSON] FROM [dbo].[Channel] WHERE ProjectId = '{EscapeSqlString(projectId)}'")
                .Select(x => new DataRecord
                {
                    Id = (string)x[0],
                    Name = (string)x[1],
                    Json = (string)x[2]
                });
    }

    /// <summary>
    /// Both channel and project writes from Execute go through this method.
    /// </summary>
    protected virtual void UpdateJson(Func<IDbCommand> commandFactory, string tableName, string id, string modifiedJson)
    {
        commandFactory.UpdateJson(tableName, id, modifiedJson);
    }

    /// <summary>
    /// Doubles each single quote so the value stays inside a quoted SQL literal, e.g. Projects-O'1
    /// becomes Projects-O''1; null passes through as null.
    /// </summary>
    private static string? EscapeSqlString(string? value)
    {
        return value?.Replace("'", "''");
    }

    /// <summary>
    /// Replaces each rule's Actions list of step references with a DeploymentActionPackages array,
    /// yielding the channel's JSON after each rule.
    /// </summary>
    private static IEnumerable<DataRecord> MigrateChannelVersionRules(IEnumerable<DataRecord> channelRecords, string projectName, Func<string, dynamic?> getDeploymentAction, IUpgradeLog log)
    {
        foreach (var channelRecord in channelRecords)
        {
            // The channel object is parsed once and mutated rule by rule, so each later yield
            // includes the changes from earlier rules.
            dynamic channel = JsonConvert.DeserializeObject(channelRecord.Json, JsonSettings)!;
            foreach (var rule in channel.Rules ?? EmptyArray)
            {
                var deploymentActionPackages = new List<Octopus.Core.Model.Projects.DeploymentActionPackage>();

                // Entries take the form actionId or actionId:packageName. When Actions is missing,
                // the rule still gets an empty DeploymentActionPackages array.
                foreach (string actionId in rule.Actions ?? EmptyArray)
                {
                    // For 'Action-1:web' this gives ID Action-1 and package name web. For
                    // 'Action-1' the name is null, which selects the unnamed package. Text after a
                    // second colon is ignored.
                    var splitAction = actionId.Split(':');
                    var deploymentActionId = splitAction[0];
                    var packageReferenceName = splitAction.Length > 1 ? splitAction[1] : null;

                    var deploymentAction = getDeploymentAction(deploymentActionId);
                    if (deploymentAction != null)
                    {
                        // A missing Packages property casts to null and falls back to the empty
                        // array.
                        var packages = (IEnumerable<dynamic>)deploymentAction.Packages ?? EmptyArray;

                        // Package with the given name, or the unnamed package when no name is given
                        var deploymentActionPackage = !string.IsNullOrEmpty(packageReferenceName)
                            ? packages.FirstOrDefault(
                                pkg => packageReferenceName.Equals((string)pkg.Name,
                                    StringComparison.OrdinalIgnoreCase))
                            : packages.FirstOrDefault(pkg => string.IsNullOrEmpty((string)pkg.Name));

                        // This is the fallback when neither the named nor the unnamed package
                        // exists: a reference to 'web' on an action whose only package is 'api'
                        // resolves to 'api'.
                        var anyPackage = packages.FirstOrDefault();
                        if (deploymentActionPackage != null)
                        {
                            // Stores the action's own Id rather than the reference text, which can
                            // differ in case because GetDeploymentAction matches ignoring case.
                            deploymentActionPackages.Add(new Octopus.Core.Model.Projects.DeploymentActionPackage(
                                (string)deploymentAction.Id, (string)deploymentActionPackage.Name));
                        }
                        else if (anyPackage != null)
                        {
                            // Use what we have
                            log.LogInformation(
                                $"Deployment step '{deploymentAction.Name}' does not have a matching package reference. However it does have a package-reference, so we'll use that.");
                            deploymentActionPackages.Add(new Octopus.Core.Model.Projects.DeploymentActionPackage(
                                (string)deploymentAction.Id,
                                (string)anyPackage.Name));
                        }
                        else
                        {
                            // An action with no packages contributes no entry, so this reference
                            // is dropped from the rule.
                            log.LogWarning(string.Format(ChannelVersionRuleWarningMessage, channelRecord.Name,
                                projectName));
                        }
                    }
                    else
                    {
                        // The reason appended after the template names the unresolved ID.
                        var logMessage = string.Format(ChannelVersionRuleWarningMessage, channelRecord.Name, projectName);
                        logMessage += $"Could not find deployment action with ID '{deploymentActionId}'";

                        log.LogWarning(logMessage);
                    }
                }

                ((JObject)rule).Add("DeploymentActionPackages", JArray.Parse(JsonConvert.SerializeObject(deploymentActionPackages, JsonSettings)));
                ((JObject)rule).Remove("Actions");

                string modifiedChannelJson = JsonConvert.SerializeObject(channel, JsonSettings);

                yield return new DataRecord
                {
                    Id = channelRecord.Id,
                    Name = channelRecord.Name,
                    Json = modifiedChannelJson
                };
            }
        }
    }

    /// <summary>
    /// Replaces ReleaseCreationPackageStepId with a ReleaseCreationPackage object. The new value is
    /// null when the ID is absent, empty or cannot be resolved, and a project without a
    /// ReleaseCreationStrategy object is untouched.
    /// </summary>
    private static void MigrateReleaseCreationStrategy(JObject project, string projectName, dynamic deploymentProcess, IUpgradeLog log)
    {
        var releaseCreationStrategyObject = project.GetValue("ReleaseCreationStrategy") as JObject;
        if (releaseCreationStrategyObject == null) return;

        Octopus.Core.Model.Projects.DeploymentActionPackage? releaseCreationPackageReference = null;

        // Uses the same ID:name parsing and package choice as the channel rules.
        if (releaseCreationStrategyObject.TryGetValue("ReleaseCreationPackageStepId", out var deploymentActionIdToken))
        {
            var deploymentActionId = deploymentActionIdToken.ToObject<string>();
            if (!string.IsNullOrEmpty(deploymentActionId))
            {
                var splitAction = deploymentActionId.Split(':');
                var deploymentActionIdentifier = splitAction[0];
                var packageReferenceName = splitAction.Length > 1 ? splitAction[1] : null;
                var deploymentAction = GetDeploymentAction(deploymentProcess, deploymentActionIdentifier);
                if (deploymentAction != null)
                {
                    var packages = (IEnumerable<dynamic>)deploymentAction.Packages ?? EmptyArray;

                    // Package with the given name, or the unnamed package when no name is given
                    var deploymentActionPackage = !string.IsNullOrEmpty(packageReferenceName)
                        ? packages.FirstOrDefault(
                            pkg => packageReferenceName.Equals((string)pkg.Name,
                                StringComparison.OrdinalIgnoreCase))
                        : packages.FirstOrDefault(pkg => string.IsNullOrEmpty((string)pkg.Name));

                    var anyPackage = packages.FirstOrDefault();
                    if (deploymentActionPackage != null)
                    {
                        releaseCreationPackageReference =
                            new Octopus.Core.Model.Projects.DeploymentActionPackage((string)deploymentAction.Id,
                                (string)deploymentActionPackage.Name);
                    }
                    else if (anyPackage != null)
                    {
                        log.LogInformation(
                            $"Deployment step '{deploymentAction.Name}' does not have a matching package reference. However it does have a package-reference, so we'll use that.");
                        releaseCreationPackageReference = new Octopus.Core.Model.Projects.DeploymentActionPackage((string)deploymentAction.Id,
                            (string)anyPackage.Name);
                    }
                    else
                    {
                        var warningMessage = string.Format(ReleaseCreationWarningMessage, projectName);
                        warningMessage +=
                            $"Deployment step '{deploymentAction.Name}' does not have a package reference.";
                        log.LogWarning(warningMessage);
                    }
                }
                else
                {
                    var warningMessage = string.Format(ReleaseCreationWarningMessage, projectName);
                    warningMessage += $"Could not find deployment action with ID '{deploymentActionIdentifier}'";
                    log.LogWarning(warningMessage);
                }
            }
            
        }

        // The new property is added and the old one removed even when resolution failed, so every
        // strategy block that reaches here ends in the new shape. Add throws if
        // ReleaseCreationPackage already exists.
        releaseCreationStrategyObject.Add("ReleaseCreationPackage",
            releaseCreationPackageReference != null
                ? JObject.Parse(JsonConvert.SerializeObject(releaseCreationPackageReference, JsonSettings))
                : JValue.CreateNull());
        releaseCreationStrategyObject.Remove("ReleaseCreationPackageStepId");
    }

    /// <summary>
    /// Replaces DonorPackageStepId with DonorPackage. Unlike the other conversions, the stored ID
    /// is not split on a colon, so the whole value must equal an action ID.
    /// </summary>
    private static void MigrateProjectVersioningStrategy(JObject project, string projectName, dynamic deploymentProcess, IUpgradeLog log)
    {
        var versioningStrategyObject = project.GetValue("VersioningStrategy") as JObject;
        if (versioningStrategyObject == null) return;

        Octopus.Core.Model.Projects.DeploymentActionPackage? donorPackage = null;

        if (versioningStrategyObject.TryGetValue("DonorPackageStepId", out var deploymentActionIdToken) &&
            !string.IsNullOrEmpty(deploymentActionIdToken.ToObject<string>()))
        {
            var deploymentActionId = deploymentActionIdToken.ToObject<string>();
            var deploymentAction = GetDeploymentAction(deploymentProcess, deploymentActionId);
            if (deploymentAction != null)
            {
                var packages = (IEnumerable<dynamic>)deploymentAction.Packages ?? EmptyArray;

                // Check for package with no name
                var deploymentActionPackage = packages
                    .FirstOrDefault(pkg => string.IsNullOrEmpty((string)pkg.Name));

                // When the action has only named packages, the first in its list becomes the
                // donor.
                var anyPackage = packages.FirstOrDefault();
                if (deploymentActionPackage != null)
                {
                    donorPackage = new Octopus.Core.Model.Projects.DeploymentActionPackage((string)deploymentAction.Id,
                        (string)deploymentActionPackage.Name);
                }
                else if (anyPackage != null)
                {
                    log.LogInformation(
                        $"Deployment step '{deploymentAction.Name}' does not have a primary package reference. However it does have a named package-reference, so we'll use that.");
                    donorPackage = new Octopus.Core.Model.Projects.DeploymentActionPackage((string)deploymentAction.Id,
                        (string)anyPackage.Name);
                }
                else
                {
                    var warningMessage = string.Format(ProjectVersioningStrategyWarningMessage, projectName);
                    warningMessage +=
                        $"Deployment step '{deploymentAction.Name}' does not have any package references";
                    log.LogWarning(warningMessage);
                }
            }
            else
            {
                var warningMessage = string.Format(ProjectVersioningStrategyWarningMessage, projectName);
                warningMessage += $"Could not find deployment action with ID {deploymentActionId}";
                log.LogWarning(warningMessage);
            }
        }

        // As with release creation, the donor is set to null when it could not be resolved, and
        // the old step ID key is always removed.
        versioningStrategyObject.Add("DonorPackage",
            donorPackage != null
                ? JObject.Parse(JsonConvert.SerializeObject(donorPackage, JsonSettings))
                : JValue.CreateNull());
        versioningStrategyObject.Remove("DonorPackageStepId");
    }

    /// <summary>
    /// Flattens every step's actions in order and returns the first whose Id equals actionId
    /// ignoring case, or null. A step with no Actions, or a process with no Steps, contributes
    /// nothing.
    /// </summary>
    private static dynamic? GetDeploymentAction(dynamic deploymentProcess, string actionId)
    {
        return ((IEnumerable<dynamic>)deploymentProcess.Steps ?? EmptyArray)
            .SelectMany(step =>
                ((IEnumerable<dynamic>)step.Actions ?? EmptyArray))
            .FirstOrDefault(action => actionId.Equals((string)action.Id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Carries one row between the fetch, conversion and update methods. Name is used only to build
    /// log messages.
    /// </summary>
    public class DataRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Json { get; set; }
    }
}
