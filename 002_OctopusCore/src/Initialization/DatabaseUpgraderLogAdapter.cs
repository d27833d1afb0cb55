/*
 * Adapts DbUp's upgrade log to a Serilog logger and keeps an in-memory copy of the information,
 * warning and error lines, which GetLog returns as one string. Trace, debug and information
 * messages pass through a filter that drops known noise lines, blank text and text without letters
 * or digits; warnings and errors are never filtered. A lock guards the shared buffer so that
 * concurrent callers do not interleave appends.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using DbUp.Engine.Output;
using Serilog;

namespace Octopus.Core.Initialization
{
    public class DatabaseUpgraderLogAdapter : IUpgradeLog
    {
        /// <summary>
        /// These are matched as prefixes of the raw format string, before any arguments are
        /// substituted.
        /// </summary>
        private static readonly string[] Discard =
        [
            "Beginning database upgrade",
            "Fetching list of already executed scripts",
            // This will be a bit misleading in a Server cluster when nodes race.  We only use that list for logging, ignore it.
            "The [dbo].[SchemaVersions] table could not be found",
            // We're not interested in claiming victory until a final controlled boot
            "Upgrade successful",
        ];

        readonly ILogger logger;
        readonly object locker = new();
        readonly StringBuilder inMemoryLog = new();

        public DatabaseUpgraderLogAdapter(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Trace and debug messages reach only the logger, never the in-memory copy.
        /// </summary>
        public void LogTrace(string format, params object[] args)
        {
            if (!TryFormatDiscardableMessage(format, args, out var message))
                return;

            logger.Verbose(message);
        }

        public void LogDebug(string format, params object[] args)
        {
            if (!TryFormatDiscardableMessage(format, args, out var message))
                return;
            
            logger.Debug(message);
        }

        public void LogInformation(string format, params object[] args)
        {
            if (!TryFormatDiscardableMessage(format, args, out var message))
                return;

            logger.Information(message);
            lock (locker)
            {
                inMemoryLog.Append(message).AppendLine();
            }
        }

        public void LogError(string format, params object[] args)
        {
            var message = FormatMessage(format, args);

            logger.Error(message);
            lock (locker)
            {
                inMemoryLog.Append(message).AppendLine();
            }
        }

        public void LogError(Exception ex, string format, params object[] args)
        {
            var message = FormatMessage(format, args);

            logger.Error(ex, message);
            lock (locker)
            {
                inMemoryLog.Append(message).AppendLine();
            }
        }

        public void LogWarning(string format, params object[] args)
        {
            var message = FormatMessage(format, args);

            logger.Warning(message);
            lock (locker)
            {
                inMemoryLog.Append(message).AppendLine();
            }
        }

        public string GetLog()
        {
            lock (locker)
            {
                return inMemoryLog.ToString();
            }
        }

        /// <summary>
        /// Returns true when the message should be logged. For example, a format of "-----" has no
        /// letter or digit and returns false, while "Executing {0}" with the argument
        /// "Script0001.sql" yields "Executing Script0001.sql".
        /// </summary>
        static bool TryFormatDiscardableMessage(string format, object[] args, [NotNullWhen(true)] out string? msg)
        {
            msg = null;

            if (Discard.Any(format.StartsWith))
                return false;
            if (String.IsNullOrWhiteSpace(format))
                return false;
            if (!format.ToCharArray().Any(char.IsLetterOrDigit))
                return false;

            //NOTE: Trim trailing white space
            format = format.TrimEnd();
            // With no arguments the format is used as is, so braces in it are not parsed as
            // placeholders.
            msg = args.Any() ? string.Format(format, args) : format;
            return true;
        }

        /// <summary>
        /// Unlike the filtered path, this keeps trailing whitespace and drops nothing.
        /// </summary>
        static string FormatMessage(string format, object[] args)
        {
            return args.Any() ? String.Format(format, args) : format;
        }
    }
}
