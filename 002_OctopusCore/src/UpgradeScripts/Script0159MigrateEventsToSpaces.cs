/*
 * Sets SpaceId to NULL on events judged global, paging through dbo.Event in ascending Id order.
 * The row count fixes how many batches run. Each batch reads up to BatchSize Id/RelatedDocumentIds
 * pairs whose Id is greater than the last Id seen. IsGlobal filters those rows, and a single
 * UPDATE clears SpaceId for the Ids that pass. The last Id of each batch is carried forward as the
 * cursor for the next query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0159MigrateEventsToSpaces : DbCommandUpgradeScript
{
    const int BatchSize = 100000;

    /// <summary>
    /// Matched case-insensitively against the start of each related id. "feeds-builtin" therefore
    /// matches that one feed id and any id beginning with it.
    /// </summary>
    static readonly string[] SystemDocumentIdPrefixes =
    {
        "apikeys-",
        "communityactiontemplates-",
        "authentication-",
        "invitations-",
        "calvadornodes-",
        "subscriptions-",
        "users-",
        "userroles-",
        "teams-",
        "feeds-builtin"
    };

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        log.LogInformation("Migrating events to spaces. This might take a while.");
        var totalNumberOfEvents = commandFactory.ExecuteScalar<int>("Select Count(*) from dbo.Event");
        // Integer division truncates, so 250000 events gives 2 here. Because 2 × 100000 ≠ 250000,
        // the next line makes it 3 batches.
        var numberOfBatches = totalNumberOfEvents / BatchSize;
        // There is rounding of the decimal points and we can't batch half an event so add an extra batch
        numberOfBatches = numberOfBatches * BatchSize == totalNumberOfEvents ? numberOfBatches : numberOfBatches + 1;

        log.LogInformation($"Batch size is {BatchSize} and total number of events to process is {totalNumberOfEvents}");

        // The cursor is compared with Id as text in SQL. Paging therefore follows the column's
        // string ordering, not numeric order.
        var lastProcessedEventId = "Events-0";
        for (var i = 0; i < numberOfBatches; i++)
        {
            log.LogInformation($"Processing batch {i+ 1} out of {numberOfBatches}");

            var events = GetEvents(commandFactory, lastProcessedEventId, BatchSize);
            UnscopeEvents(events.Where(e => IsGlobal(e.RelatedDocumentIds)).ToArray(), commandFactory);

            log.LogInformation($"Batch {i + 1} out of {numberOfBatches} has been processed");
            // Rows arrive sorted by Id ascending, so the last row's Id is the exclusive lower
            // bound for the next batch.
            lastProcessedEventId = events[^1].Id;
        }

        log.LogInformation("Events have been migrated");
    }

    void UnscopeEvents(EventForThisFix[] eventsToUnScope, Func<IDbCommand> commandFactory)
    {
        // The selected Ids are joined with '|' into one string. That string is written straight
        // into the SQL text and split back into rows by the table function.
        var eventIdsToUnScope = string.Join("|", eventsToUnScope.Select(e => e.Id));
        using (var command = commandFactory())
        {
            // we have to use some sql inside the split into table value function because
            // passing a reference collection as a parameter is of type sql string,
            // sql string cannot be converted to a string so the split table function errors
            // so instead we have to join the string again with some static sql
            command.CommandText = @"UPDATE dbo.Event SET SpaceId = NULL " +
                                  $"WHERE Id IN (SELECT Value FROM [fnSplitReferenceCollectionAsTable]('{eventIdsToUnScope}'))";
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns true for null or empty input, for input with no non-blank parts, or for exactly one
    /// part starting with "servertasks-". Otherwise it returns true only if some part starts with a
    /// system prefix. "ServerTasks-5" is global, "ServerTasks-5|Projects-1" is not, and
    /// "Projects-1|Users-3" is.
    /// </summary>
    public static bool IsGlobal(string? relatedDocumentIds)
    {
        if (string.IsNullOrEmpty(relatedDocumentIds))
            return true;

        var parts = relatedDocumentIds.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();

        if (parts.Length == 0 || (parts.Length == 1 && IdStartsWithPrefix(parts[0], "servertasks-")))
            return true;

        return parts.Any(id => SystemDocumentIdPrefixes.Any(systemIdPrefix => IdStartsWithPrefix(id, systemIdPrefix)));
    }

    static bool IdStartsWithPrefix(string id, string prefix)
    {
        return id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    List<EventForThisFix> GetEvents(Func<IDbCommand> commandFactory, string lastProcessedEventId, int batchSize)
    {
        var events = new List<EventForThisFix>();
        using (var command = commandFactory())
        {
            // The batch size is written into the text, while the cursor goes in as a parameter.
            command.CommandText = $"Select Top {batchSize} Id, RelatedDocumentIds from dbo.Event " +
                                  "Where Id > @LastProcessedEventId " +
                                  "Order By Id Asc";
            command.AddParameter("LastProcessedEventId", lastProcessedEventId);
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // GetString on both columns assumes neither is NULL in these rows.
                    events.Add(new EventForThisFix
                    {
                        Id = reader.GetString(0),
                        RelatedDocumentIds = reader.GetString(1)
                    });
                }
            }
        }

        return events;
    }

    /// <summary>
    /// Holds only the two columns this script reads from each event.
    /// </summary>
    public class EventForThisFix
    {
        public string Id { get; set; } = null!;
        public string RelatedDocumentIds { get; set; } = null!;
    }
}
