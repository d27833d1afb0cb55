/*
 * Repairs event records whose related-document row holds an id without a hyphen, by swapping it
 * with the hyphenated id found in the event's message text. Execute first collects every
 * EventRelatedDocument row whose RelatedDocumentId lacks a hyphen. For each row it loads the Event
 * and lets FixIds rewrite the event and row in memory. Only when FixIds succeeds does it write the
 * Event row and then the EventRelatedDocument row back. Rows that FixIds rejects are logged as
 * warnings and left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0109FixIncorrectIdsInEvents : DbCommandUpgradeScript
{
    /// <summary>
    /// Used both to parse event JSON in GetEvent and to serialize it again in UpdateEvent.
    /// </summary>
    private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        log.LogInformation("Fixing events with invalid ids");

        foreach (var document in GetRelatedDocumentsWithInvalidId(commandFactory, log))
        {
            // The event is reloaded for each row, so an event referenced by several rows sees the
            // updates made for earlier rows.
            var @event = GetEvent(commandFactory, document);
            log.LogInformation(
                $"Fixing Event Related Document {document.Id} for Event {document.EventId} with invalid related Id {document.RelatedDocumentId}.");

            // FixIds makes all its checks before changing anything, so a false result leaves both
            // objects untouched.
            if (!FixIds(@event, document))
                log.LogWarning($"Couldn't fix Ids for Event {document.EventId} and Event Related Document {document.Id}.");
            else
            {
                UpdateEvent(@event, commandFactory);
                UpdateRelatedDocument(document, commandFactory);
                // document.RelatedDocumentId now holds the hyphenated id assigned by FixIds.
                log.LogInformation($"Fixed Event Related Document {document.Id} for Event {document.EventId} with new valid Id {document.RelatedDocumentId}.");
            }
        }

        log.LogInformation("Fixed events with invalid ids");
    }

    private EventForThisFix GetEvent(Func<IDbCommand> commandFactory, EventRelatedDocumentForThisFix relatedDocumentWithInvalidId)
    {
        using (var command = commandFactory())
        {
            command.CommandText = "Select Id, Message, RelatedDocumentIds, JSON from dbo.Event Where Id = @EventId";
            command.AddParameter("EventId", relatedDocumentWithInvalidId.EventId);

            using (var reader = command.ExecuteReader())
            {
                reader.Read();
                return new EventForThisFix
                {
                    Id = reader.GetString(0),
                    Message = reader.GetString(1),
                    RelatedDocumentIds = reader.GetString(2),
                    JSON = (JObject)JsonConvert.DeserializeObject(reader.GetString(3), jsonSettings)
                };
            }
        }
    }

    /// <summary>
    /// One EventRelatedDocument row with its integer key. FixIds overwrites RelatedDocumentId with
    /// the corrected value.
    /// </summary>
    public class EventRelatedDocumentForThisFix
    {
        public int Id { get; set; }
        public string RelatedDocumentId { get; set; }
        public string EventId { get; set; }
    }

    /// <summary>
    /// One Event row, with JSON parsed into a JObject so FixIds can edit MessageReferences in
    /// place.
    /// </summary>
    public class EventForThisFix
    {
        public string Id { get; set; }
        public string RelatedDocumentIds { get; set; }
        public string Message { get; set; }
        public JObject JSON { get; set; }
    }

    public static bool FixIds(EventForThisFix @event, EventRelatedDocumentForThisFix relatedDocument)
    {
        var messageReferences = @event.JSON["MessageReferences"] as JArray;
        // Only events with exactly two message references are handled, and only the second one is
        // rewritten.
        if (messageReferences == null || messageReferences.Count != 2) return false;

        var deleteReference = messageReferences[1] as JObject;
        if (deleteReference == null) return false;
        string referencedDocumentId = RetrieveStringSafely(deleteReference, "ReferencedDocumentId");
        // The second reference must name the same unhyphenated id as the related-document row,
        // which ties the row to this entry.
        if (referencedDocumentId != relatedDocument.RelatedDocumentId) return false;
        var startIndex = RetrieveIntSafely(deleteReference, "StartIndex");
        var length = RetrieveIntSafely(deleteReference, "Length");
        if (referencedDocumentId == null || startIndex == null || length == null) return false;

        // The bounds check rejects an event whose StartIndex + Length exceeds the message length.
        if (@event.Message == null || @event.Message.Length < startIndex + length ||
            !@event.Message.StartsWith("Rules and Rule Steps removed")) return false;
        var invalidId = @event.Message.Substring(startIndex.Value, length.Value);
        // If the text at the recorded position also lacks a hyphen, there is no replacement id, so
        // the event is skipped.
        if (!invalidId.Contains("-")) return false;

        // Worked example: the reference holds "Item7" and the message has "Item-7" at StartIndex
        // 40 with Length 6. The reference becomes "Item-7" with Length 5. Every "Item-7" in the
        // message becomes "Item7". "Item7" in RelatedDocumentIds becomes "Item-7", and the row
        // gets "Item-7".
        deleteReference["ReferencedDocumentId"] = invalidId;
        // Length now matches the id that the next line writes into the message.
        deleteReference["Length"] = referencedDocumentId.Length;
        @event.Message = @event.Message.Replace(invalidId, referencedDocumentId);
        // String.Replace swaps every occurrence in the string, not just one entry.
        @event.RelatedDocumentIds = @event.RelatedDocumentIds.Replace(referencedDocumentId, invalidId);
        relatedDocument.RelatedDocumentId = invalidId;
        return true;
    }

    private void UpdateRelatedDocument(EventRelatedDocumentForThisFix document, Func<IDbCommand> commandFactory)
    {
        using (var command = commandFactory())
        {
            command.CommandText = "UPDATE dbo.EventRelatedDocument SET RelatedDocumentId=@RelatedDocumentId WHERE Id=@Id";
            // The integer key is bound in its string form.
            command.AddParameter("Id", document.Id.ToString());
            command.AddParameter("RelatedDocumentId", document.RelatedDocumentId);
            command.ExecuteNonQuery();
        }
    }

    private void UpdateEvent(EventForThisFix @event, Func<IDbCommand> commandFactory)
    {
        using (var command = commandFactory())
        {
            command.CommandText =
                "UPDATE dbo.Event SET JSON=@JSON, Message=@Message, RelatedDocumentIds=@RelatedDocumentIds WHERE Id=@Id";
            command.AddParameter("Id", @event.Id);
            // Serialized with the same settings used to parse it in GetEvent.
            command.AddParameter("JSON", JsonConvert.SerializeObject(@event.JSON, jsonSettings));
            command.AddParameter("RelatedDocumentIds", @event.RelatedDocumentIds);
            command.AddParameter("Message", @event.Message);

            command.ExecuteNonQuery();
        }
    }

    public static string RetrieveStringSafely(JObject @object, string key)
    {
        var token = @object[key];
        // Returns null both for a missing key and for any non-string token, so FixIds needs only
        // one null test.
        if (token == null || token.Type != JTokenType.String) return null;
        return token.ToObject<string>();
    }

    public static int? RetrieveIntSafely(JObject @object, string key)
    {
        var token = @object[key];
        // Only a JSON integer token is accepted; a number stored as a string or a float yields
        // null.
        if (token == null || token.Type != JTokenType.Integer) return null;
        return token.ToObject<int>();
    }

    private List<EventRelatedDocumentForThisFix> GetRelatedDocumentsWithInvalidId(Func<IDbCommand> commandFactory,
        IUpgradeLog log)
    {
        using (var command = commandFactory())
        {
            command.CommandText =
                "Select Id, RelatedDocumentId, EventId from dbo.EventRelatedDocument where CHARINDEX('-', RelatedDocumentId) = 0";

            // All rows are read into this list and the reader is closed before Execute starts
            // issuing updates.
            var documentIdsWithInvalidValue = new List<EventRelatedDocumentForThisFix>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var id = reader.GetInt32(0);
                    var relatedDocumentId = reader.GetString(1);
                    var eventId = reader.GetString(2);
                    documentIdsWithInvalidValue.Add(new EventRelatedDocumentForThisFix
                    {
                        Id = id,
                        RelatedDocumentId = relatedDocumentId,
                        EventId = eventId
                    });
                }
            }

            log.LogInformation(
                $"Found {documentIdsWithInvalidValue.Count} event related documents that need to be fixed.");

            return documentIdsWithInvalidValue;
        }
    }
}
