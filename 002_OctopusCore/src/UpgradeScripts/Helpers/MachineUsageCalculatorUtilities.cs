/*
 * Counts distinct machines from JSON records returned by a SQL query, keying each by its
 * endpoint's host and port. CountMachinesBasedOnJSONRecord feeds each row's first column to
 * CalculateLicenseHash and gathers the keys in a set.
 */
using Newtonsoft.Json;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.UpgradeScripts.Helpers
{
    internal static class MachineUsageCalculatorUtilities
    {
        public static string CalculateLicenseHash(string json)
        {
            dynamic record = JsonConvert.DeserializeObject(json) ?? throw new Exception("Deserializing json resulted in null in MachineUsageCalculatorUtilities");

            if (record.Endpoint.Uri != null)
            {
                var u = new Uri(record.Endpoint.Uri.Value);
                return $"{u.Host}:{u.Port}";
            }

            if (record.Endpoint.Host != null && record.Endpoint.Port != null)
                return $"{record.Endpoint.Host.Value}:{record.Endpoint.Port.Value}";

            // With no usable address fields, the endpoint's full JSON text becomes the key.
            return record.Endpoint.ToString();
        }

        //This function is used in a data migration scripts to count machines using an almost equivalent approach to RBQLLicenseUsageFetcher
        public static int CountMachinesBasedOnJSONRecord(IRawSqlQueryExecutor queryExecutor, string command, IDictionary<string, object>? parameters = null)
        {
            // Machines sharing a key are counted once.
            var machines = new HashSet<string>();
            queryExecutor.ExecuteReader(command, reader =>
            {
                while (reader.Read())
                {
                    try
                    {
                        var record = reader.GetString(0);
                        machines.Add(CalculateLicenseHash(record));
                    }
                    catch
                    {
                        // An unreadable or unparsable row gets a fresh GUID, so it still counts as
                        // one machine and never merges with another.
                        machines.Add(Guid.NewGuid().ToString());
                    }
                }
            }, parameters);

            return machines.Count;
        }
    }
}
