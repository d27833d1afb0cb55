/*
 * Gives every stored subscription a webhook timeout of ten seconds. Execute reads Id and JSON for
 * all Subscription rows, and each row's JSON is parsed, has its
 * EventNotificationSubscription.WebhookTimeout set, and is re-serialized. The result is written
 * back through UpdateJson only when its text differs from what was read.
 */
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.Shared.Util;

namespace Octopus.Core.UpgradeScripts;

public class Script0102AddDefaultWebhookTimeoutToSubscriptions : DbCommandUpgradeScript
{
    const string SelectSubscriptionSql = "SELECT Id, JSON FROM [dbo].[Subscription]";

    readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        var records = commandFactory.Execute(SelectSubscriptionSql);
        foreach (var record in records)
            AddDefaultTimeoutToWebhookSubscriptions(commandFactory, record, log);
    }

    void AddDefaultTimeoutToWebhookSubscriptions(Func<IDbCommand> commandFactory, IReadOnlyList<object> record, IUpgradeLog log)
    {
        var id = (string)record[0];
        log.LogInformation($"Processing {id}");

        var originalJson = (string)record[1];
        var updatedJson = AddTimeoutToSubscription(originalJson);

        // The comparison is on raw text, so a row is skipped only when re-serialization reproduces
        // it character for character.
        if (string.Equals(originalJson, updatedJson)) return;

        commandFactory.UpdateJson("Subscription", id, updatedJson);
    }

    internal string? AddTimeoutToSubscription(string originalJson)
    {
        dynamic data = JsonConvert.DeserializeObject(originalJson, jsonSettings);
        // The value is assigned without checking for an existing timeout, so any timeout already
        // present is replaced with ten seconds.
        data.EventNotificationSubscription.WebhookTimeout = TimeSpan.FromSeconds(10);
        return JsonConvert.SerializeObject(data, jsonSettings) as string;
    }
}
