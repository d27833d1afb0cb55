/*
 * Gives a newly generated Guid Id to each step template parameter that has no Id property. Execute
 * streams Id and JSON from the ActionTemplate table, parses each row as a JObject and walks its
 * Parameters array. It writes the re-serialized JSON back through UpdateJson only when at least
 * one parameter gained an Id. Templates without a Parameters property are left as they are.
 */
using System;
using System.Data;
using DbUp.Engine;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0081SetMissingStepTemplateId : DbCommandUpgradeScript
    { 
        const string SelectTemplatesSql = "SELECT Id, JSON FROM [dbo].[ActionTemplate]";
        const string IdentityProperty = "Id";
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        { 
            using (var command = commandFactory())
            {
                command.CommandText = SelectTemplatesSql;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);
                        
                        log.LogInformation("Processing " + id);

                        var template = (JObject)JsonConvert.DeserializeObject(reader.GetString(1), jsonSettings);
 
                        // A template without Parameters is skipped entirely; otherwise the value
                        // is cast to JArray and each item to JObject as the loop runs.
                        if (template.TryGetValue("Parameters", out var versionProperty))
                        {
                            var modified = false;
                            foreach (JObject parameter in (JArray)versionProperty)
                            {
                                // Only a missing key counts here, so an Id is added to
                                // {"Name":"X"}, but {"Id":null} stays unchanged.
                                if (!parameter.TryGetValue(IdentityProperty, out var idProperty))
                                {
                                    idProperty = new JValue(Guid.NewGuid());
                                    parameter.Add(IdentityProperty, idProperty);
                                    modified = true;
                                }
                            }

                            // The flag stops templates whose parameters all had Ids from being
                            // rewritten.
                            if (modified)
                            {
                                var json = JsonConvert.SerializeObject(template, jsonSettings);
                                commandFactory.UpdateJson("ActionTemplate", id, json);    
                            } 
                        } 
                    }
                }
            }
        }
    }
}
