/*
 * Removes from each tenant's ProjectEnvironments map any environment id that is not found in the
 * DeploymentEnvironment table. Execute loads all environment ids once into a read-only list and
 * then walks every tenant row. For each row, the private method rebuilds the JSON with the
 * protected string overload. It writes the result back through UpdateJson only when the text has
 * changed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0066DeleteTenantConnectionsForMissingEnvironments : DbCommandUpgradeScript
    {
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        const string SelectEnvironmentSql = @"SELECT Id FROM [dbo].[DeploymentEnvironment];";

        const string SelectTenantSql = @"SELECT Id, JSON FROM [dbo].[Tenant];";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // ToList runs the environment query once, before any tenant row is read; each Contains
            // call on this list is a linear scan.
            var environments = new ReadOnlyCollection<string>(LoadEnvironmentIds(commandFactory).ToList());
            foreach (var record in commandFactory.Execute(SelectTenantSql))
            {
                RemoveTenantConnections(commandFactory, record, environments, log);
            }
        }

        static IEnumerable<string> LoadEnvironmentIds(Func<IDbCommand> commandFactory)
        {
            return commandFactory.Execute(SelectEnvironmentSql).Select(row => (string)row[0]);
        }

        void RemoveTenantConnections(Func<IDbCommand> commandFactory, IReadOnlyList<object?> record, IReadOnlyCollection<string> environments, IUpgradeLog log)
        {
            var id = (string)record[0]!;
            log.LogInformation("Processing " + id);
            var tenantJson = (string)record[1]!;

            var updatedConnectionsJson = RemoveTenantConnections(tenantJson, environments);
            // The comparison is exact and ordinal, so a tenant with nothing removed is still
            // written if its re-serialised text differs from the stored text in any way.
            if (string.Equals(tenantJson, updatedConnectionsJson))
                return;

            commandFactory.UpdateJson("Tenant", id, updatedConnectionsJson);
        }

        protected string RemoveTenantConnections(string tenantJson, IReadOnlyCollection<string> environments)
        {
            dynamic tenant = JsonConvert.DeserializeObject(tenantJson, jsonSettings)!;
            var projectEnvironments = (IDictionary<string, CalvaDor.MessageContracts.ReferenceCollection>)JsonConvert.DeserializeObject<IDictionary<string, CalvaDor.MessageContracts.ReferenceCollection>>(tenant.ProjectEnvironments.ToString(), jsonSettings)!;

            foreach (var key in projectEnvironments.Values)
                key.RemoveWhere(environment => environments.Contains(environment) == false);
            tenant.ProjectEnvironments = JToken.FromObject(projectEnvironments);

            return JsonConvert.SerializeObject(tenant, jsonSettings);
        }
    }
}
