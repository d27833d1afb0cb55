/*
 * Rewrites stored events whose Details hold an HTML-style diff into structured ChangeDetails, one
 * AutoId range per run inside a single transaction. ReverseDiff rebuilds the before and after JSON
 * text from span, ins and del markup, and the diff generator compares the two. Progress lives in
 * the state object, which FinishBatch advances and turns into the result.
 */
using System.Diagnostics;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Octopus.Core.Auditing;
using Octopus.Core.Features.Telemetry.Performance;
using Octopus.Core.Model.DataMigrations;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.DataMigrations;

public class EventDetailsDataMigration : ILongRunningDataMigration<EventDetailsDataMigrationState>
{
    readonly IRawRelationalStore relationalStore;
    readonly ILogger logger;
    readonly IPerformanceTelemetry performanceTelemetry;
    readonly IDocumentDiffGenerator diffGenerator;
    readonly IClock clock;

    public EventDetailsDataMigration(IRawRelationalStore relationalStore, ILogger logger, IPerformanceTelemetry performanceTelemetry,
        IDocumentDiffGenerator diffGenerator, IClock clock)
    {
        this.relationalStore = relationalStore;
        this.logger = logger;
        this.performanceTelemetry = performanceTelemetry;
        this.diffGenerator = diffGenerator;
        this.clock = clock;
    }

    /// <summary>
    /// Fragment conformance lets the diff have several top-level elements rather than one root.
    /// </summary>
    static readonly XmlReaderSettings XmlReaderSettings = new() { ConformanceLevel = ConformanceLevel.Fragment };
    static readonly string[] ValidElements = { "span", "ins", "del" };

    public async Task<DataMigrationResult> Execute(EventDetailsDataMigrationState state, CancellationToken cancellationToken)
    {
        using var transaction = await relationalStore.BeginTransactionAsync("EventDetailsDataMigration", cancellationToken);
        var startTimestamp = Stopwatch.GetTimestamp();
        if (state.Status == DataMigrationStatus.NotStarted)
        {
            // The highest AutoId is captured only on the first run, so events written later do not
            // move it.
            state.EndEventId = await transaction.DbContext.Database.ExecuteScalarAsync<long>("SELECT MAX([AutoId]) FROM [dbo].[Event]", cancellationToken);
        }

        // For example, LastEventId 1000 and BatchSize 500 read AutoIds 1001 to 1500; gaps just
        // mean fewer events, since upperBound rather than the last id read is passed to
        // FinishBatch.
        var firstEventId = state.LastEventId + 1;
        var upperBound = firstEventId + state.BatchSize - 1;
        var events = transaction
            .QueryFromSql<Event>($"SELECT * from [dbo].[Event] WHERE [AutoId] BETWEEN {firstEventId} AND {upperBound}")
            .ToList();

        var numberOfEventsConverted = 0;
        var numberOfEventsThatFailedToConvert = 0;
        
        foreach (var @event in events)
        {
            try
            {
                ConvertDiff(@event);
                numberOfEventsConverted++;
            }
            catch (Exception ex)
            {
                // A failed event is left as stored, Details included, and the batch carries on.
                logger.Information(ex, "An error occurred converting event {EventId}, skipping.", @event.Id);
                numberOfEventsThatFailedToConvert++;
                continue;
            }

            // Events whose Details are not markup are saved too, with empty ChangeDetails.
            transaction.Update(@event);
        }

        await transaction.CommitAsync(cancellationToken);
        
        performanceTelemetry.RecordEventsMigrated(Stopwatch.GetElapsedTime(startTimestamp), numberOfEventsConverted, numberOfEventsThatFailedToConvert);

        return state.FinishBatch(upperBound, clock.GetUtcTime());
    }

    void ConvertDiff(Event @event)
    {
        // Plain or empty Details keep their text and only get empty ChangeDetails.
        if (string.IsNullOrEmpty(@event.Details) || @event.Details.StartsWith('<') is false)
        {
            @event.ChangeDetails = new ChangeDetails();
            return;
        }

        var (previousState, modifiedState) = ReverseDiff(@event.Details);
        // Parsing throws if either rebuilt text is not a JSON object, which the caller counts as a
        // failed event.
        var jPrevious = JObject.Parse(previousState);
        var jModified = JObject.Parse(modifiedState);
        @event.ChangeDetails = diffGenerator.GenerateDiff(jPrevious, jModified);
        // Details is cleared only after a diff was produced.
        @event.Details = null;
    }

    /// <summary>
    /// Text inside span goes to both sides, ins only to the modified side and del only to the
    /// previous one. For example,
    /// &lt;span&gt;{"a":&lt;/span&gt;&lt;del&gt;1&lt;/del&gt;&lt;ins&gt;2&lt;/ins&gt;&lt;span&gt;}&lt;/span&gt;
    /// yields {"a":1} and {"a":2}.
    /// </summary>
    static (string PreviousState, string ModifiedState) ReverseDiff(string htmlDiff)
    {
        // &para; is not a defined XML entity and <br> is never closed, so both are stripped first,
        // as either would make the reader fail.
        var reader = XmlReader.Create(new StringReader(htmlDiff.Replace("&para;", "").Replace("<br>", "")), XmlReaderSettings);
        var previous = new StringBuilder();
        var modified = new StringBuilder();
        // The name is not reset at end tags, so text belongs to the most recently opened element,
        // and text before any element throws.
        var currentElementName = string.Empty;
        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    ThrowOnInvalidElement(reader.Name);
                    currentElementName = reader.Name;
                    break;
                case XmlNodeType.Text:
                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    switch (currentElementName)
                    {
                        case "span":
                            previous.Append(reader.Value);
                            modified.Append(reader.Value);
                            break;
                        case "ins":
                            modified.Append(reader.Value);
                            break;
                        case "del":
                            previous.Append(reader.Value);
                            break;
                        default:
                            throw new Exception("Unexpected text node. This does not appear to be a document diff.");
                    }
                    break;
            }
        }

        return (previous.ToString(), modified.ToString());
    }

    static void ThrowOnInvalidElement(string elementName)
    {
        // Any other element rejects the whole event as not being a diff.
        if (!ValidElements.Contains(elementName))
        {
            throw new Exception("Unexpected element '" + elementName + "'. This does not appear to be a document diff.");
        }
    }
}
