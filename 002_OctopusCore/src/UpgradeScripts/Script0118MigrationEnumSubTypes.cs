/*
 * Migration for Account, DeploymentTarget and FeedType subtype discriminators
 * 
 * Account.JSON:
 * - "$type":"Octopus.Core.Model.Environments.Accounts.UsernamePasswordAccount, Octopus.Core" => "AccountType":"UsernamePassword",
 * - "$type":"Octopus.Core.Model.Environments.Accounts.TokenAccount, Octopus.Core" => "AccountType":"Token",
 * - "$type":"Octopus.Core.Model.Environments.Accounts.AmazonWebServicesAccount, Octopus.Core" => "AccountType":"AmazonWebServices",
 * - "$type":"Octopus.Core.Model.Environments.Accounts.AzureSubscriptionAccount, Octopus.Core" => "AccountType":"Azure",
 * - "$type":"Octopus.Core.Model.Environments.Accounts.SshKeyAccount, Octopus.Core" => "AccountType":"SshKeyPair",
 * Also need to handle AccountType = AmazonWebServices/Azure for new class names
 * 
 * Machine.JSON & Worker.JSON:
 * - "$type":"Octopus.Core.Model.Machines.Endpoints.NAME, Octopus.Core" => "CommunicationStyle":"NAME",
 * 
 * Feed.JSON
 * - "$type":"Octopus.Core.Model.NuGet.NuGetFeed, Octopus.Core" => "FeedType":"NuGet",
 * - "$type":"Octopus.Core.Model.Feed.OctopusProjectFeed, Octopus.Core" => "FeedType":"OctopusProject",
 * - "$type":"Octopus.Core.Model.Docker.DockerFeed, Octopus.Core" => "FeedType":"Docker",
 * - "$type":"Octopus.Core.Model.GitHub.GitHubFeed, Octopus.Core" => "FeedType":"GitHub",
 * - "$type":"Octopus.Core.Model.Maven.MavenFeed, Octopus.Core" => "FeedType":"Maven",
 */

using System;
using System.Collections.Generic;
using System.Data;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;

namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// Rewrites the serialized subtype markers inside the JSON column of the Account, Machine,
    /// Worker and Feed tables in place, using SQL REPLACE, so no row is deserialized.
    /// </summary>
    public class Script0118MigrationEnumSubTypes : DbCommandUpgradeScript
    {
        /// <summary>
        /// Each statement gets its own command from commandFactory. The three Account updates must
        /// run in this order, because the second and third rename values that the first one
        /// produces.
        /// </summary>
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            //Accounts
            log.LogInformation("Migrating Account to string based subtyping");

            using (var command = commandFactory())
            {
                // The inner REPLACE turns the type-name prefix into the AccountType key, and the
                // outer REPLACE drops the class suffix. For example,
                // "$type":"Octopus.Core.Model.Environments.Accounts.TokenAccount, Octopus.Core",
                // becomes "AccountType":"Token",. The outer REPLACE also runs on rows whose prefix
                // did not match.
                command.CommandText = "UPDATE dbo.Account SET [JSON] = REPLACE(REPLACE([JSON], '\"$type\":\"Octopus.Core.Model.Environments.Accounts.', '\"AccountType\":\"'), 'Account, Octopus.Core\",', '\",')";
                command.ExecuteNonQuery();
            }
            using (var command = commandFactory())
            {
                // The first update turns AmazonWebServicesAccount into "AmazonWebServices", and
                // this step maps that to "AmazonWebServicesAccount". The pattern includes the
                // closing quote, so values already ending in Account do not match.
                command.CommandText = "UPDATE dbo.Account SET[JSON] = REPLACE([JSON], '\"AccountType\":\"AmazonWebServices\"', '\"AccountType\":\"AmazonWebServicesAccount\"')";
                command.ExecuteNonQuery();
            }
            using (var command = commandFactory())
            {
                // Maps the value "Azure" to "AzureSubscription". The closing quote in the pattern
                // stops the existing value "AzureSubscription" from matching.
                command.CommandText = "UPDATE dbo.Account SET[JSON] = REPLACE([JSON], '\"AccountType\":\"Azure\"', '\"AccountType\":\"AzureSubscription\"')";
                command.ExecuteNonQuery();
            }

            //DeploymentTargets
            log.LogInformation("Migrating DeploymentTarget endpoints to string based subtyping");

            // Class-name stems under Octopus.Core.Model.Machines.Endpoints. The SQL appends the
            // Endpoint suffix, so Ssh matches SshEndpoint.
            var endpointTypes = new[]
            {
                "CloudRegion",
                "ListeningTentacle",
                "PollingTentacle",
                "Ssh",
                "OfflineDrop",
                "AzureWebApp",
                "AzureCloudService",
                "AzureServiceFabricCluster",
                "Kubernetes"
            };

            // Runs one full-table UPDATE per endpoint type, so dbo.Machine is scanned nine times.
            foreach (var endpointType in endpointTypes)
            {
                using (var command = commandFactory())
                {
                    // The type name is replaced by the CommunicationStyle key followed by the
                    // row's own CommunicationStyle column value, joined in SQL; endpointType is
                    // not used for this value. The outer REPLACE then turns ', Octopus.Core"' into
                    // a closing quote and leaves the following comma in place.
                    command.CommandText = "UPDATE dbo.Machine SET [JSON] = REPLACE(REPLACE([JSON], '\"$type\":\"Octopus.Core.Model.Machines.Endpoints." + endpointType + "Endpoint', '\"CommunicationStyle\":\"' + CommunicationStyle), ', Octopus.Core\"', '\"')";
                    command.ExecuteNonQuery();
                }
            }

            log.LogInformation("Migrating Worker endpoints to string based subtyping");
            // Same per-type rewrite as for Machine, applied to dbo.Worker.
            foreach (var endpointType in endpointTypes)
            {
                using (var command = commandFactory())
                {
                    command.CommandText = "UPDATE dbo.Worker SET [JSON] = REPLACE(REPLACE([JSON], '\"$type\":\"Octopus.Core.Model.Machines.Endpoints." + endpointType + "Endpoint', '\"CommunicationStyle\":\"' + CommunicationStyle), ', Octopus.Core\"', '\"')";
                    command.ExecuteNonQuery();
                }
            }

            //Feeds
            log.LogInformation("Migrating FeedType to string based subtyping");
            // The key is the FeedType value that gets written. The value is the part of the feed
            // class name that comes after Octopus.Core.Model.
            var feedtypes = new Dictionary<string, string>
            {
                {
                    "NuGet", "NuGet.NuGetFeed"
                },
                {
                    "OctopusProject", "Feed.OctopusProjectFeed"
                },
                {
                    "Docker", "Docker.DockerFeed"
                },
                {
                    "GitHub", "GitHub.GitHubFeed"
                },
                {
                    "Maven", "Maven.MavenFeed"
                }
            };

            foreach (var feedtype in feedtypes)
            {
                using (var command = commandFactory())
                {
                    // For Docker, "$type":"Octopus.Core.Model.Docker.DockerFeed, Octopus.Core",
                    // becomes "FeedType":"Docker, Octopus.Core", after the inner REPLACE, then
                    // "FeedType":"Docker", after the outer one.
                    command.CommandText = "UPDATE dbo.Feed SET [JSON] = REPLACE(REPLACE([JSON], '\"$type\":\"Octopus.Core.Model." + feedtype.Value + "', '\"FeedType\":\"" + feedtype.Key + "'), ', Octopus.Core\",', '\",')";
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
