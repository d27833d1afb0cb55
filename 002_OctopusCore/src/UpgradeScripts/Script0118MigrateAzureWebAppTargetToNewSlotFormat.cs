/*
 * Rewrites Azure web app machine endpoints whose WebAppName still carries the slot ("site(slot)"
 * or "site/slot"), splitting it into separate WebAppName and WebAppSlotName values. Execute first
 * looks in SchemaVersions for a journal entry under the Script118 name and returns if one exists.
 * Otherwise it reads the Id and JSON of every AzureWebApp machine and passes each to
 * UpdateWebAppSiteAndSlot. That method parses the endpoint, splits the name with
 * GetAzureTargetSite, and issues an UPDATE only when the site or slot changes.
 */
using System;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts;

public class Script0118MigrateAzureWebAppTargetToNewSlotFormat : DbCommandUpgradeScript
{
    const string schemaVersionQuery = "SELECT 1 FROM [SchemaVersions] WHERE [ScriptName] = 'Octopus.Core.UpgradeScripts.Script118MigrateAzureWebAppTargetToNewSlotFormat.cs'";
    const string machineQuery = "SELECT Id, JSON FROM [dbo].[Machine] WHERE [CommunicationStyle] = 'AzureWebApp'";
    const string MachineUpdateQuery = "UPDATE [dbo].[Machine] SET JSON=@JSON WHERE Id=@Id;";
    /// <summary>
    /// Only the Converters from these settings are used, when the changed JSON is written back.
    /// </summary>
    readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        using (var query = commandFactory())
        {
            query.CommandText = schemaVersionQuery;
            using (var reader = query.ExecuteReader())
            {
                // Any returned row means the journal entry exists, so no machine is touched.
                if (reader.Read())
                    return;
                reader.Close();
            }
        }

        using (var query = commandFactory())
        {
            query.CommandText = machineQuery;
            using (var reader = query.ExecuteReader())
            {
                while (reader.Read())
                {
                    var id = reader.GetString(0);
                    var json = reader.GetString(1);

                    // Each machine is handled as it is read, and any update runs on a separate
                    // command from commandFactory while this reader is still open.
                    UpdateWebAppSiteAndSlot(id, json, commandFactory, log);
                }
            }
        }
    }

    void UpdateWebAppSiteAndSlot(string id, string json, Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        log.LogInformation("Processing " + id);

        var root = JObject.Parse(json);
        var endpoint = root.SelectToken("Endpoint");
        // Machines without an Endpoint, or without a WebAppName under it, are logged and left
        // unchanged.
        if (endpoint == null)
        {
            log.LogInformation("Machine with ID " + id + " does not contain a valid endpoint");
            return;
        }

        var webAppName = endpoint.SelectToken("WebAppName")?.Value<string>();
        if (webAppName == null)
        {
            log.LogInformation("Machine with ID " + id + " does not contain a valid web site name");
            return;
        }

        // May be null when the endpoint has no slot stored.
        var slotName = endpoint.SelectToken("WebAppSlotName")?.Value<string>();

        // Convert any old style to new style
        var site = GetAzureTargetSite(webAppName, slotName);

        // Update if needed
        if (webAppName != site.Site || slotName != site.Slot)
        {
            endpoint["WebAppSlotName"] = site.Slot;
            endpoint["WebAppName"] = site.Site;
            // Serialized without indentation, replacing the whole JSON column for that machine.
            UpdateDatabase(commandFactory, id, root.ToString(Formatting.None, jsonSettings.Converters.ToArray()));
        }
    }

    private static void UpdateDatabase(Func<IDbCommand> commandFactory, string id, string jsonString)
    {
        using (var updateCommand = commandFactory())
        {
            updateCommand.CommandText = MachineUpdateQuery;
            AddParameter(updateCommand, "JSON", jsonString);
            AddParameter(updateCommand, "Id", id);

            updateCommand.ExecuteNonQuery();
        }
    }

    private static void AddParameter(IDbCommand updateCommand, string name, string value)
    {
        var parameter = updateCommand.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;

        updateCommand.Parameters.Add(parameter);
    }

    private class AzureTargetSite
    {
#pragma warning disable PS0026
        public string Site { get; set; }
        public string Slot { get; set; }
#pragma warning restore PS0026
    }

    /// <summary>
    /// The parenthesis form is checked first, so a name containing both "(" and "/" is split at the
    /// parenthesis. In either split form, the slot parsed from the name replaces slotName. For
    /// example, "site (slot)" has "(" at index 5, giving Site "site" and Slot "slot" once every ")"
    /// is removed and the spaces are trimmed.
    /// </summary>
    private AzureTargetSite GetAzureTargetSite(string siteAndMaybeSlotName, string slotName)
    {
        var result = new AzureTargetSite();

        // Machines are still created with this format, but can be edited again
        if (siteAndMaybeSlotName.Contains("("))
        {
            var start = siteAndMaybeSlotName.IndexOf("(", StringComparison.Ordinal);
            result.Site = siteAndMaybeSlotName.Substring(0, start).Trim();
            result.Slot = siteAndMaybeSlotName.Substring(start + 1).Replace(")", string.Empty).Trim();
            return result;
        }

        if (siteAndMaybeSlotName.Contains("/"))
        {
            // "site/slot" splits at the first "/", giving "site" and "slot". Any later "/" stays
            // in the slot.
            var start = siteAndMaybeSlotName.IndexOf("/", StringComparison.Ordinal);
            result.Site = siteAndMaybeSlotName.Substring(0, start).Trim();
            result.Slot = siteAndMaybeSlotName.Substring(start + 1).Trim();
            return result;
        }

        // A name without either marker is kept as it is, along with the stored slot, so the caller
        // sees no change.
        result.Site = siteAndMaybeSlotName;
        result.Slot = slotName;
        return result;
    }
}
