/*
 * Gives step template parameters a newly generated Guid Id when the Id is missing or stored as
 * JSON null. Execute streams Id and JSON from ActionTemplate, parses each row and visits every
 * object in its Parameters array. It writes the re-serialized template back with UpdateJson only
 * if some parameter changed. Templates without Parameters, and parameters that already have a
 * non-null Id, are left as they are.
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
    public class Script0083SetMissingStepTemplateIdWhenIdIsNull : DbCommandUpgradeScript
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

                        // The Parameters value is cast to JArray, and each item is cast to JObject
                        // as the loop runs.
                        if (template.TryGetValue("Parameters", out var versionProperty))
                        {
                            var modified = false;
                            foreach (JObject parameter in (JArray)versionProperty)
                            {
                                // A missing key needs Add, because the property does not exist yet
                                // on the parameter.
                                if (!parameter.TryGetValue(IdentityProperty, out var idProperty))
                                {
                                    idProperty = new JValue(Guid.NewGuid());
                                    parameter.Add(IdentityProperty, idProperty);
                                    modified = true;
                                }
                                else if (idProperty.Type == JTokenType.Null)
                                {
                                    // A present but null Id is replaced through the indexer, which
                                    // overwrites the existing property; for example
                                    // {"Id":null,"Name":"X"} becomes {"Id":"<new
                                    // guid>","Name":"X"}.
                                    idProperty = new JValue(Guid.NewGuid());
                                    parameter[IdentityProperty] = idProperty;
                                    modified = true;
                                }
                            }

                            // Rows whose parameters all had non-null Ids produce no write, so
                            // running the script again changes nothing further.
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
