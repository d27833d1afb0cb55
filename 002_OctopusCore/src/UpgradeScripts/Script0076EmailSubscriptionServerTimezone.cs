/*
 * Stamps every subscription record's email notification settings with the time zone of the server
 * running the upgrade. Execute reads each Id and JSON row from the Subscription table.
 * ConvertSubscriptionConditions rewrites the JSON through a dynamic object, and the record is
 * written back only when the resulting text differs from what was read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DbUp.Engine;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0076EmailSubscriptionServerTimezone : DbCommandUpgradeScript
    { 
        const string SelectSubscriptionSql = "SELECT Id, JSON FROM [dbo].[Subscription]";
        /// <summary>
        /// Both deserializing and serializing use this one settings object, so the two directions
        /// of the round trip share a configuration.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            foreach (var record in commandFactory.Execute(SelectSubscriptionSql))
            {
                AssignServerTimezoneToEmailSubscriptions(commandFactory, record, log);
            }
        }
        
        private void AssignServerTimezoneToEmailSubscriptions(Func<IDbCommand> commandFactory, IReadOnlyList<object> record, IUpgradeLog log)
        {
            var id = (string)record[0];
            log.LogInformation("Processing " + id);
            var data = (string)record[1];
            var updatedSubscription = ConvertSubscriptionConditions(data);
            // The update is skipped only when serialization reproduces the stored text exactly,
            // for example when the same time zone id was already present.
            if (string.Equals(data, updatedSubscription))
            {
                return;
            }
            commandFactory.UpdateJson("Subscription", id, updatedSubscription);
        }
        
        protected string ConvertSubscriptionConditions(string subscriptionJson)
        {
            var subscription = JsonConvert.DeserializeObject<dynamic>(subscriptionJson, jsonSettings);
            
            // The assignment goes through dynamic member access, so it writes the value whether or
            // not the property already existed; TimeZoneInfo.Local is the time zone of the machine
            // running the upgrade.
            subscription.EventNotificationSubscription.EmailShowDatesInTimeZoneId = TimeZoneInfo.Local.Id;

            return JsonConvert.SerializeObject(subscription, jsonSettings) as string;
        }
    }
}
