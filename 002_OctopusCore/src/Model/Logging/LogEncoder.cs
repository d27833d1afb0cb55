/*
 * Converts activity log entries to and from a line format in which each entry is a JSON array
 * ending in CRLF. The array holds, in order, the correlation ID, a three-letter category code, an
 * ISO 8601 timestamp, the message, the detail and a percentage. Encode builds that array by hand.
 * DecodeAll streams a reader through a JsonTextReader, hands each array to ParseJson and yields
 * the entry once the array closes. The two category switch methods are inverses and must stay in
 * step. An unknown code throws on write and on read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Logging
{
    public class LogEncoder : ILogEncoder
    {
        /// <summary>
        /// Produces a line such as ["id","WRN","&lt;timestamp&gt;","text","",50] followed by CRLF.
        /// Only the message and detail go through JavaScriptStringEncode; the correlation ID and
        /// category are appended as they are.
        /// </summary>
        public string Encode(CorrelationId correlationId, ActivityLogEntry entry)
        {
            var builder = new StringBuilder();
            builder.Append("[\"");
            builder.Append(correlationId);
            builder.Append("\",\"");
            builder.Append(CategoryEnumToString(entry.Category));
            builder.Append("\",\"");
            // The round-trip "O" format keeps the offset, which ParseJson reads back with
            // ReadAsDateTimeOffset.
            builder.Append(entry.OccurredAt.ToString("O"));
            builder.Append("\",\"");
            // JavaScriptStringEncode escapes quotes, backslashes and control characters but adds
            // no surrounding quotes, so the quotes appended around it close the JSON string.
            builder.Append(System.Web.HttpUtility.JavaScriptStringEncode(entry.MessageText));
            builder.Append("\",\"");
            // A null detail is written as an empty string, and ParseJson turns an empty detail
            // back into null, so null and empty both decode as null.
            builder.Append(System.Web.HttpUtility.JavaScriptStringEncode(entry.Detail ?? ""));
            builder.Append("\",");
            // Written as a bare number or the JSON literal null; ReadAsInt32 reads either form
            // back.
            builder.Append(entry.Percentage == null ? "null" : entry.Percentage.ToString());
            builder.Append("]\r\n");
            return builder.ToString();
        }
        
        public IEnumerable<(CorrelationId correlationId, ActivityLogEntry entry)> DecodeAll(StreamReader reader, IncompleteLogStrategy incompleteLogStrategy = IncompleteLogStrategy.ThrowOnIncompleteLine)
        {
            using var json = new JsonTextReader(reader);
            // Lets the reader go past the end of one top-level array and into the next line's
            // array, instead of treating the stream as one JSON value.
            json.SupportMultipleContent = true;

            // Starts with both parts null, which the EndArray check uses to yield nothing when no
            // entry has been parsed.
            var decodedLine = default((CorrelationId correlationId, ActivityLogEntry entry));

            while (TryParseJson(json, incompleteLogStrategy))
            {
                // ParseJson stops on the last value, before the closing bracket, so the entry is
                // yielded only when the next Read returns EndArray.
                if (json.TokenType == JsonToken.EndArray)
                {
                    var (correlationId, logEntry) = decodedLine;
                    if (correlationId != null || logEntry != null)
                    {
                        yield return decodedLine;
                    }
                }
                else if (json.TokenType == JsonToken.StartArray)
                {
                    // An InvalidDataException from a missing ID, a null date or an unknown
                    // category skips the entry. A JsonReaderException ends enumeration quietly
                    // under BreakOnIncompleteLine and is rethrown otherwise.
                    try
                    {
                        decodedLine = ParseJson(json);
                    }
                    catch (InvalidDataException)
                    {
                        // Badly formed log entries, just ignore them
                        continue;
                    }
                    catch (JsonReaderException)
                    {
                        if (incompleteLogStrategy == IncompleteLogStrategy.BreakOnIncompleteLine)
                        {
                            yield break;
                        }
                        throw;
                    }
                }
            }

            // Under any strategy other than ThrowOnIncompleteLine, a malformed or cut-off tail
            // ends the loop by returning false instead of throwing.
            static bool TryParseJson(JsonTextReader json, IncompleteLogStrategy incompleteLogStrategy)
            {
                try
                {
                    return json.Read();
                }
                catch (JsonReaderException)
                {
                    if (incompleteLogStrategy == IncompleteLogStrategy.ThrowOnIncompleteLine) throw;
                    return false;
                }
            }
        }

        /// <summary>
        /// Expects the reader to sit on a StartArray token and reads the next six values in fixed
        /// order, so the element order must match Encode.
        /// </summary>
        public static (CorrelationId correlationId, ActivityLogEntry entry) ParseJson(JsonReader json)
        {
            var id = json.ReadAsString();
            // ReadAsString also returns null when the array closes early, so an empty array lands
            // here as well.
            if (id == null) throw new InvalidDataException("Could not read ID of log entry");

            // A null or unrecognised code falls through to the default case of
            // CategoryStringToEnum and throws InvalidDataException.
            var category = CategoryStringToEnum(json.ReadAsString());

            var whenOccurredAt = json.ReadAsDateTimeOffset();
            if (whenOccurredAt == null)
            {
                throw new InvalidDataException("date can not be null");
            }

            // A null message becomes an empty string, while the detail on the next lines becomes
            // null when empty.
            var messageText = json.ReadAsString() ?? "";

            var detail = json.ReadAsString();
            if (string.IsNullOrEmpty(detail)) detail = null;

            var percentage = json.ReadAsInt32();

            return (id.ToCorrelationId(), new ActivityLogEntry(whenOccurredAt.Value, category, messageText, detail, percentage));
        }

        /// <summary>
        /// Any enum value without a case here throws ArgumentOutOfRangeException, so Encode fails
        /// for that entry.
        /// </summary>
        public static string CategoryEnumToString(ActivityLogEntryCategory value)
        {
            switch (value)
            {
                case ActivityLogEntryCategory.Trace:
                    return "TRA";
                case ActivityLogEntryCategory.Verbose:
                    return "VBS";
                case ActivityLogEntryCategory.Info:
                    return "INF";
                case ActivityLogEntryCategory.Alert:
                    return "ALR";
                case ActivityLogEntryCategory.Warning:
                    return "WRN";
                case ActivityLogEntryCategory.Error:
                    return "ERR";
                case ActivityLogEntryCategory.Fatal:
                    return "FAT";
                case ActivityLogEntryCategory.Planned:
                    return "PLN";
                case ActivityLogEntryCategory.Updated:
                    return "UPD";
                case ActivityLogEntryCategory.Finished:
                    return "FIN";
                case ActivityLogEntryCategory.Abandoned:
                    return "ABN";
                case ActivityLogEntryCategory.Highlight:
                    return "HLT";
                case ActivityLogEntryCategory.Wait:
                    return "WAT";
                case ActivityLogEntryCategory.Retry:
                    return "RTY";
                default:
                    throw new ArgumentOutOfRangeException(nameof(value));
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive; "wrn" is rejected with InvalidDataException.
        /// </summary>
        static ActivityLogEntryCategory CategoryStringToEnum(string value)
        {
            switch (value)
            {
                case "TRA":
                    return ActivityLogEntryCategory.Trace;
                case "VBS":
                    return ActivityLogEntryCategory.Verbose;
                case "INF":
                    return ActivityLogEntryCategory.Info;
                case "ALR":
                    return ActivityLogEntryCategory.Alert;
                case "WRN":
                    return ActivityLogEntryCategory.Warning;
                case "ERR":
                    return ActivityLogEntryCategory.Error;
                case "FAT":
                    return ActivityLogEntryCategory.Fatal;
                case "PLN":
                    return ActivityLogEntryCategory.Planned;
                case "UPD":
                    return ActivityLogEntryCategory.Updated;
                case "FIN":
                    return ActivityLogEntryCategory.Finished;
                case "ABN":
                    return ActivityLogEntryCategory.Abandoned;
                case "HLT":
                    return ActivityLogEntryCategory.Highlight;
                case "WAT":
                    return ActivityLogEntryCategory.Wait;
                case "RTY":
                    return ActivityLogEntryCategory.Retry;
                default:
                    throw new InvalidDataException("Unknown value " + value);
            }
        }
    }
}
