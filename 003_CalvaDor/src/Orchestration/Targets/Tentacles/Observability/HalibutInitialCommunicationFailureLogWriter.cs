using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Halibut.Diagnostics;
using Halibut.Diagnostics.LogWriters;
using NodaTime;
using Serilog;
using Serilog.Events;
using LogEvent = Halibut.Diagnostics.LogEvent;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability;

/// <summary>
/// Halibut writes every communication to the logs, this log writer extracts the communication errors until
/// this functionality is exposed by a package.
/// </summary>
public class HalibutInitialCommunicationFailureLogWriter : ILog, ILogWriter
{
    private readonly ILogger logger;
    private readonly IClock clock;

    /// <summary>
    /// Only these event types are written. Every other Halibut event passed to Write or
    /// WriteException is dropped.
    /// </summary>
    internal static readonly IReadOnlyList<EventType> InitialCommunicationFailureEventTypes = new List<EventType>
    {
        // A secure connection to https://x:10933 could not be established because of error 'Cryptographic failure while establishing secure connection'
        EventType.ErrorInInitialization, EventType.SecureClientConnectionFailed,
        // We tried to connect to the server, but couldn't connect
        EventType.Error
    };

    public HalibutInitialCommunicationFailureLogWriter(ILogger logger, IClock clock)
    {
        this.logger = logger;
        this.clock = clock;
    }

    /// <summary>
    /// Sometimes if a tentacle cannot communicate with the server, there will be a large number of identical warnings,
    /// these takes large amounts of logging resources to persist, which the instance might not be able to handle.
    /// We sample these, by logging the first occurrence or a message, and then keeping and ongoing count until after the
    /// <see cref="Difference"/>.
    /// Messages of this type with a port number in them will also have that port number removed.
    /// </summary>
    private readonly Dictionary<string, SampledMessage> sampledMessagesByMessage = new();
    /// <summary>
    /// Entries are appended in first-seen order, so the front of this list always holds the oldest
    /// FirstLogged. Stale removal depends on that order.
    /// </summary>
    private readonly List<SampledMessage> sampledMessagesInTimeOrder = new();
    /// <summary>
    /// Guards both sampling collections, which must be changed together.
    /// </summary>
    private readonly object sampledMessagesLock = new();

    /// <summary>
    /// Sampling window. For example, a message first seen at 10:00 is suppressed until the first
    /// Error event after 10:30, which flushes it.
    /// </summary>
    private static readonly Duration Difference = Duration.FromMinutes(30);

    public class SampledMessage
    {
        public SampledMessage(EventType eventType, string formattedMessage, Instant firstLogged)
        { 
            EventType = eventType;
            FormattedMessage = formattedMessage;
            FirstLogged = firstLogged;
            Count = 1;
            LastLogged = firstLogged;
        }
        public EventType EventType { get; }
        public string FormattedMessage { get; }
        public Instant FirstLogged { get; }
        public Instant LastLogged { get; private set; }
        public int Count { get; private set; }

        public void IncrementCount(Instant now)
        {
            LastLogged = now;
            Count++;
        }
    }

    /// <summary>
    /// As are port numbers are random the port number can be 5 digits. This Regex greedily removes numbers between the `]:` 
    /// </summary>
    private readonly Regex removePortRegex = new("]:\\d+", RegexOptions.Compiled);
    /// <summary>
    /// Only Error events are sampled. ErrorInInitialization and SecureClientConnectionFailed are
    /// logged every time.
    /// </summary>
    public void Write(EventType type, string message, params object?[] args)
    {
        if (InitialCommunicationFailureEventTypes.Contains(type))
        {
            // string.Format throws if the placeholders in the message do not match the number of
            // args.
            var formattedMessage = string.Format(message, args);

            if (type == EventType.Error)
            {
                // Ignore port numbers, as the port will affect the message dictionary key
                formattedMessage = removePortRegex.Replace(formattedMessage, "]");

                // This lock could be more fine grained, but this is only use when the 'Error' event type happens, which is
                // directly related to a tentacle not being able to communicate with the server, we don't expect this to happen a lot.
                lock (sampledMessagesLock)
                {
                    var now = clock.GetCurrentInstant();
                    // Stale entries are flushed first, so a repeat that arrives after the window
                    // expired is logged again as a new first occurrence.
                    RemoveAndLogStaleSampledMessages(now);
                    
                    if (SkipBecauseAlreadySampled(type, formattedMessage, now)) return;
                }
            }

            // Logging happens outside the lock. Only the first occurrence within a window reaches
            // here for Error events.
            var level = GetLogEventLevel(type);
            logger.Write(level, "Halibut initial communication failure of type {EventType} occurred: {Message}", type, formattedMessage);
        }
    }

    /// <summary>
    /// Error events go out at Debug and the other failure types at Information.
    /// </summary>
    private static LogEventLevel GetLogEventLevel(EventType type)
    {
        if (type == EventType.Error)
            return LogEventLevel.Debug;

        return LogEventLevel.Information;
    }

    /// <summary>
    /// Call only while holding sampledMessagesLock. It returns true for a repeat and only bumps its
    /// count; otherwise it registers the message in both collections.
    /// </summary>
    private bool SkipBecauseAlreadySampled(EventType type, string formattedMessage, Instant now)
    {
        if (sampledMessagesByMessage.TryGetValue(formattedMessage, out var sampledMessage))
        {
            sampledMessage.IncrementCount(now);
            return true; // Skipped because already sampled
        }

        sampledMessage = new SampledMessage(type, formattedMessage, now);
        sampledMessagesByMessage.Add(formattedMessage, sampledMessage);
        sampledMessagesInTimeOrder.Add(sampledMessage);

        return false; // Note skipped, as this is the first time we have seen this error message.
    }

    /// <summary>
    /// No sampling or port stripping happens here. Every matching event is logged with its
    /// exception.
    /// </summary>
    public void WriteException(EventType type, string message, Exception ex, params object?[] args)
    {
        if (InitialCommunicationFailureEventTypes.Contains(type))
        {
            var formattedMessage = string.Format(message, args);
            
            var level = GetLogEventLevel(type);
            logger.Write(level, ex, "Halibut initial communication failure of type {EventType} occurred: {Message}", type, formattedMessage);
        }
    }

    /// <summary>
    /// Cleans up any messages that should no longer be sampled, and logs a message summarising their count.
    /// Because messages are add in order we can just lookat the front of the queue to pop off any stale messages
    /// </summary>
    private void RemoveAndLogStaleSampledMessages(Instant now)
    {
        // An entry is stale once FirstLogged is at or before now minus 30 minutes. LastLogged is
        // ignored, so constant repeats still flush every 30 minutes.
        var firstLogTimeBeforeAndNotSampled = now - Difference;

        while (sampledMessagesInTimeOrder.Count > 0)
        {
            var sampledMessage = sampledMessagesInTimeOrder[0];
            // If we have reached one that is not stale, there are no more stale messages after it, Return 
            if (sampledMessage.FirstLogged > firstLogTimeBeforeAndNotSampled)
                return;

            sampledMessagesByMessage.Remove(sampledMessage.FormattedMessage);
            sampledMessagesInTimeOrder.RemoveAt(0);

            // A message seen only once was already logged in full, so no summary line is written
            // for it.
            if (sampledMessage.Count > 1)
            {
                var levelStale = GetLogEventLevel(sampledMessage.EventType);
                logger.Write(levelStale,
                    "Halibut initial communication failure of type {EventType} occurred: {Message} ({Count} times, from {FirstLogged:g} till {LastLogged:g})",
                    sampledMessage.EventType, sampledMessage.FormattedMessage, sampledMessage.Count, sampledMessage.FirstLogged, sampledMessage.LastLogged);
            }
        }
    }

    public IList<LogEvent> GetLogs()
    {
        throw new System.NotImplementedException();
    }

    /// <summary>
    /// The same instance is returned for every context type, so all sampling state is shared.
    /// </summary>
    public ILog ForContext<T>()
    {
        return this;
    }
}
