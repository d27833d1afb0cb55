/*
 * Repairs each Tenant's ProjectEnvironments map and ProjectIds column against the projects and
 * environments that still exist. Execute loads every tenant plus all environment and project ids.
 * RepairTenant then works out, without touching the database, a new JSON document and/or a new
 * ProjectIds value, returning null for whichever needs no change. Execute writes each non-null
 * part with its own statement and logs how many tenants had each part updated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using CalvaDor.MessageContracts;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0111FixMissingDataOnTenants : DbCommandUpgradeScript
    {
        /// <summary>
        /// In-memory tenant row: ProjectIds is the parsed pipe-separated column and JSON the parsed
        /// document, which RepairTenant edits in place.
        /// </summary>
        public class TenantForProcessing
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public ReferenceCollection ProjectIds { get; set; }
            public JObject JSON { get; set; }
        }

        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            log.LogInformation("Repairing bad data on Tenants");

            // Materialized so the final message can report the total.
            var tenants = GetAllTenants(commandFactory).ToList();
            var allEnvironments = commandFactory.Execute("SELECT Id FROM [dbo].[DeploymentEnvironment]").Select(e => (string) e[0]).ToList();
            var allProjects = commandFactory.Execute("SELECT Id FROM [dbo].[Project]").Select(e => (string) e[0]).ToList();

            var updatedJsonCount = 0;
            var updatedProjectIdsCount = 0;

            foreach (var tenant in tenants)
            {
                // Either result can be null independently, so JSON and ProjectIds are updated
                // separately.
                var (json, projectIds) = RepairTenant(jsonSettings, tenant, allEnvironments, allProjects, log);

                if (json != null)
                {
                    log.LogInformation("--------------------");
                    UpdateTenantJson(tenant.Id, json, commandFactory);
                    updatedJsonCount++;
                    log.LogInformation($"Repaired Tenant JSON, name: {tenant.Name} id: {tenant.Id} to new structure.");
                    log.LogInformation("--------------------");
                }

                if (projectIds != null)
                {
                    log.LogInformation("--------------------");
                    log.LogInformation($"Repaired Tenant ProjectIds, name: {tenant.Name} id: {tenant.Id} to new structure.");
                    UpdateProjectIds(commandFactory, tenant.Id, projectIds);
                    updatedProjectIdsCount++;
                    log.LogInformation("--------------------");
                }
            }

            var message = (updatedJsonCount == 0 && updatedProjectIdsCount == 0)
                ? $"Finished checking {tenants.Count} Tenants. NO CHANGES WERE REQUIRED"
                : $"Finished checking {tenants.Count} Tenants. The JSON " +
                  $"for {updatedJsonCount} was updated, and the Ids" +
                  $" for {updatedProjectIdsCount} were updated.";

            log.LogInformation(message);
        }

        IEnumerable<TenantForProcessing> GetAllTenants(Func<IDbCommand> commandFactory)
        {
            var tenants = new List<TenantForProcessing>();
            using (var command = commandFactory())
            {
                command.CommandText = "SELECT [Id], [Name], [ProjectIds], [JSON]  FROM [dbo].[Tenant]";

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // GetString needs a non-null value in all four columns; the JSON column is
                        // parsed straight into a JObject.
                        tenants.Add(CreateTenant(reader.GetString(0), reader.GetString(1), reader.GetString(2), JsonConvert.DeserializeObject<JObject>(reader.GetString(3), jsonSettings)));
                    }
                }
                return tenants;
            }
        }

        /// <summary>
        /// Builds a tenant from plain values, splitting the pipe-separated project ids with
        /// ToReferenceCollection.
        /// </summary>
        public static TenantForProcessing CreateTenant(string id, string name, string projectIds, JObject json)
        {
            return new TenantForProcessing
            {
                Id = id,
                Name = name,
                ProjectIds = ToReferenceCollection(projectIds),
                JSON = json
            };
        }

        /// <summary>
        /// Returns (updated JSON, new ProjectIds value), each null when that part needs no change;
        /// the tenant's JSON object is modified in place when it changes.
        /// </summary>
        public static (JObject, string) RepairTenant(JsonSerializerSettings jsonSettings, TenantForProcessing tenant, List<string> allEnvironments, List<string> allProjects, IUpgradeLog log)
        {
            var json = tenant?.JSON;
            // The indexer on a JObject returns null for a missing key, so this line yields null
            // when ProjectEnvironments is absent.
            var projectEnvironments = json?["ProjectEnvironments"]?.ToObject<Dictionary<string, HashSet<string>>>();

            // No tenant, no JSON, or an empty or absent ProjectEnvironments map means no change to
            // either part, even if the ProjectIds column holds ids.
            if (json is null || projectEnvironments is null || projectEnvironments.Count == 0)
                return (null, null);

            // Entries for deleted projects are dropped. The HashSet values are the same instances
            // as in projectEnvironments, so later removals affect both.
            var filteredProjectEnvironments = projectEnvironments.Where(pe => allProjects.Contains(pe.Key)).ToDictionary(p => p.Key, p => p.Value);

            var rewriteEnvIdsCount = 0;
            foreach (var projectEnvironment in filteredProjectEnvironments)
            {
                // RemoveWhere returns how many environment ids it removed, so a non-zero total
                // means some set changed.
                rewriteEnvIdsCount += projectEnvironment.Value.RemoveWhere(envId => !allEnvironments.Contains(envId));
            }

            // SequenceEqual compares element by element in order, so the same ids in a different
            // order also count as a mismatch.
            var shouldFixProjectIds = !tenant.ProjectIds.SequenceEqual(filteredProjectEnvironments.Keys);

            var updatedProjectIds = shouldFixProjectIds
                ? RelatedDocumentIdPopulator.ToReferenceCollectionFormat(filteredProjectEnvironments.Select(p => p.Key).ToList())
                : null;

            // Example: ProjectEnvironments {P1:[E1,E9], P7:[E1]} where P7 and E9 no longer exist
            // gives the filtered map {P1:[E1]}. The counts differ and rewriteEnvIdsCount is 1, so
            // the JSON is rewritten; otherwise json becomes null to signal no update.
            if (projectEnvironments.Count == filteredProjectEnvironments.Count && rewriteEnvIdsCount == 0)
            {
                // No need to update JSON
                json = null;
            }
            else
            {
                log.LogInformation($"About to repair JSON for Tenant: {tenant.Name} id: {tenant.Id} to new structure.");
                // Braces are doubled, the escape for literal braces in a .NET composite format
                // string, before the text goes into the log message.
                var jsonBeforeFix = json["ProjectEnvironments"].ToString().Replace("{", "{{").Replace("}", "}}");
                log.LogInformation($"ProjectEnvironments before repair: '{jsonBeforeFix}'");

                // Replaces the whole property with the filtered map, dropping removed projects and
                // environments.
                json["ProjectEnvironments"] = JObject.FromObject(filteredProjectEnvironments);
                var jsonAfterFix = json["ProjectEnvironments"].ToString().Replace("{", "{{").Replace("}", "}}");
                log.LogInformation($"ProjectEnvironments after the repair: '{jsonAfterFix}'");
            }

            if (shouldFixProjectIds)
                log.LogInformation($"About to repair ProjectIds for Tenant: {tenant.Name} id: {tenant.Id}. New Ids are: {string.Join(", ", updatedProjectIds)}");

            return (json, updatedProjectIds);
        }

        void UpdateTenantJson(string tenantId, JObject json, Func<IDbCommand> commandFactory)
        {
            commandFactory.UpdateJson("Tenant", tenantId, JsonConvert.SerializeObject(json, jsonSettings));
        }

        /// <summary>
        /// Sets the ProjectIds column directly through parameters and leaves the JSON column as it
        /// is.
        /// </summary>
        void UpdateProjectIds(Func<IDbCommand> commandFactory, string id, string projectIds)
        {
            using (var command = commandFactory())
            {
                command.CommandText = @"UPDATE [dbo].[Tenant] SET ProjectIds=@ProjectIds WHERE Id=@Id;";
                var projectIdsParameter = command.CreateParameter();
                projectIdsParameter.ParameterName = "ProjectIds";
                projectIdsParameter.Value = projectIds;
                command.Parameters.Add(projectIdsParameter);

                var idParameter = command.CreateParameter();
                idParameter.ParameterName = "Id";
                idParameter.Value = id;
                command.Parameters.Add(idParameter);

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Blank input gives an empty collection; empty segments are skipped, so '|P1||P2|' yields
        /// P1 and P2.
        /// </summary>
        static ReferenceCollection ToReferenceCollection(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return new ReferenceCollection();

            return new ReferenceCollection(input.Split('|').Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }
}
