/*
 * Updates stored deployment documents to a package model in which package fields sit directly on
 * each package entry. It reads every deployment whose JSON mentions AcquiredPackages. It then
 * walks StateObject.AcquiredPackages.StagedPackages and ServerPackages, copying missing fields up
 * from each entry's nested Package or Metadata object. Only documents that actually changed are
 * written back. Progress is logged every hundred deployments.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.Diagnostics;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0107MigrateStoredAndStagedPackageToNewModel : DbCommandUpgradeScript
    {
        /// <summary>
        /// The same settings are used to read and to write the JSON, so the round trip keeps the
        /// serializer's conventions.
        /// </summary>
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            log.LogInformation("Performing migration of package details from any paused deployments to new package model");

            // The count comes from a separate query, so it is used only for progress messages and
            // never limits the loop.
            var deploymentCount = commandFactory.ExecuteScalar<int>("SELECT count(*) FROM Deployment WHERE JSON like '%AcquiredPackages%'");
            if (deploymentCount > 1000)
            {
                log.LogInformation("You have many deployments, this may take some time");
            }

            var parsedDeploymentCount = 0;
            var deployments = commandFactory.Execute("SELECT Id, JSON FROM Deployment WHERE JSON like '%AcquiredPackages%'");
            foreach (var deployment in deployments)
            {
                parsedDeploymentCount++;
                var deploymentId = (string)deployment[0];
                var deploymentJson = (string)deployment[1];
                var dirty = false;
                // Deserialization sits outside the try block, so only failures while navigating or
                // converting the document are logged and skipped.
                dynamic parsed = JsonConvert.DeserializeObject(deploymentJson, jsonSettings);

                try
                {
                    // If AcquiredPackages is missing or is not an object, the cast throws and the
                    // catch block logs a warning.
                    JObject fragment = (JObject)parsed.StateObject.AcquiredPackages;

                    if (fragment.TryGetValue("StagedPackages", out var stagedPackages))
                    {
                        foreach (JProperty property in stagedPackages)
                        {
                            // Changes made before an exception keep dirty set to true, so a partly
                            // converted document is still saved.
                            dirty |= ConvertStagedPackage(property.Value);
                        }
                    }

                    if (fragment.TryGetValue("ServerPackages", out var serverPackages))
                    {
                        foreach (JProperty property in serverPackages)
                        {
                            dirty |= ConvertServerPackage(property.Value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.LogWarning($"Error converting deployment process packages for deployment {deploymentId}. You may need to redeploy this release. JSON: {deploymentJson} Exception: { ex.PrettyPrint() }");
                }

                if (dirty)
                {
                    string newJson = JsonConvert.SerializeObject(parsed, jsonSettings);
                    // Each changed deployment is written by its own command, as soon as that
                    // deployment has been processed.
                    using (var transaction = commandFactory())
                    {
                        transaction.CommandText = "UPDATE [dbo].[Deployment] SET JSON=@JSON WHERE Id=@Id;";
                        transaction.AddParameter("JSON", newJson);
                        transaction.AddParameter("Id", deploymentId);
                        transaction.ExecuteNonQuery();
                    }
                }

                // For example, 250 deployments log progress at 100 and 200.
                if (parsedDeploymentCount % 100 == 0)
                {
                    log.LogInformation("Processed {0} of {1}", parsedDeploymentCount, deploymentCount);
                }
            }
        }

        bool ConvertServerPackage(JToken serverPackage)
        {
            var metadata = serverPackage?["Metadata"];
            if (metadata == null)
                return false;

            // The single | evaluates every call, so all five fields are copied. Using || would
            // stop after the first field that was added.
            return AddIfRequired(serverPackage, "Size", metadata) |
                   AddIfRequired(serverPackage, "Hash", metadata) |
                   AddIfRequired(serverPackage, "Version", metadata) |
                   AddIfRequired(serverPackage, "FileExtension", metadata) |
                   AddIfRequired(serverPackage, "PackageId", metadata);
        }

        bool ConvertStagedPackage(JToken stagedPackage)
        {
            var package = stagedPackage?["Package"];
            if (package == null)
                return false;

            return AddIfRequired(stagedPackage, "PackageId", package) |
                   AddIfRequired(stagedPackage, "Version", package);
        }

        /// <summary>
        /// The field is added only when the destination lacks it and the source has it, so existing
        /// values are never overwritten. The callers only pass entries that already hold a Metadata
        /// or Package property, so Last is never null here. The new property is appended after the
        /// entry's existing ones.
        /// </summary>
        bool AddIfRequired(JToken destinationNode, string name, JToken value)
        {
            if (destinationNode[name] == null && value[name] != null)
            {
                destinationNode.Last.AddAfterSelf(new JProperty(name, value[name]));
                return true;
            }

            return false;
        }
    }
}
