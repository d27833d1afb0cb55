/*
 * Logs one line per HTTP request to a daily file. RequestStarted stores a stopwatch in
 * HttpContext.Items; RequestFinished stops it and, under a lock, makes sure a writer is open for
 * the current date, then writes the fields in the order of the Fields directive. On a date change
 * the old writer is closed, older files are pruned and a new file is opened with header
 * directives. Any logging failure disposes the writer so the next request opens a fresh one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Properties;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Web.Infrastructure.Diagnostics
{
    // IIS defaults:
    // https://technet.microsoft.com/en-us/library/cc731748(v=ws.10).aspx
    public class RequestLogger
    {
        const string LogFileNamePrefix = "Web-";
        const string LogFileNameSuffix = ".log";
        const string LogFileNamePattern = "Web-*.log";

        // https://technet.microsoft.com/en-us/library/cc725690(v=ws.10).aspx
        const string Fields = "date time cs-method cs-uri-stem s-port cs-username c-ip sc-status time-taken x-forwarded-for";

        readonly string logDirectory;
        readonly IOctopusFileSystem fileSystem;

        /// <summary>
        /// Null before the first entry and after a failure; EnsureWriter opens one in both cases.
        /// </summary>
        IExtendedLogFormatWriter? writer;
        DateTime currentFileDate;
        private readonly IClock clock;

        /// <summary>
        /// Guards writer and currentFileDate, which all requests share.
        /// </summary>
        readonly object sync = new();

        public RequestLogger(string logDirectory, IOctopusFileSystem fileSystem, IClock clock)
        {
            // Only null is rejected here.
            if (logDirectory == null) throw new ArgumentException(GetType().Name + " cannot function without the HomeDirectory configured.", nameof(logDirectory));
            this.logDirectory = logDirectory;
            this.fileSystem = fileSystem;
            this.clock = clock;
        }

        public void RequestStarted(HttpContext context)
        {
            context.Items["RequestLogger.RequestStopwatch"] = Stopwatch.StartNew();
        }

        public void RequestFinished(HttpContext context)
        {
            var requestStopwatch = (Stopwatch?)context.Items["RequestLogger.RequestStopwatch"];

            // RequestStarted may not be called if an exception happens before the middleware runs
            // so we do not log an exception to avoid spamming the logs
            if (requestStopwatch == null) return;

            // Stopped before taking the lock, so waiting on other requests does not add to
            // time-taken.
            requestStopwatch.Stop();

            lock (sync)
            {
                try
                {
                    // One timestamp picks the file and fills the date and time fields, so an entry
                    // lands in the file named for its own date.
                    var now = clock.GetUtcTime();
                    EnsureWriter(now);

                    WriteEntry(now, context, requestStopwatch.Elapsed);
                }
                catch (Exception)
                {
                    //We don't want to fail the request if we can't log anything
                    DiscardBrokenWriter();
                }
            }
        }

        void WriteEntry(DateTimeOffset now, HttpContext context, TimeSpan elapsed)
        {
            writer!.WriteDate(now);
            writer.WriteTime(now);
            writer.WriteText(context.Request.Method);
            writer.WriteText(context.Request.Path);
            // Without an explicit port the scheme decides: 443 for https, otherwise 80.
            writer.WriteInteger(context.Request.Host.Port ?? (context.Request.Scheme == "https" ? 443 : 80));
            writer.WriteText(context.User?.Identity!.Name!);
            // The c-ip column gets the remote address of the client.
            writer.WriteText(context.Connection.RemoteIpAddress?.ToString()!);
            writer.WriteInteger(context.Response?.StatusCode ?? 500);
            writer.WriteTimeTaken(elapsed);
            // The x-forwarded-for field is always written, empty when the header is absent, so the
            // line matches the Fields directive.
            context.Request.Headers.TryGetValue("X-Forwarded-For", out var forwardedForValues);
            // Only the first header value is kept; a missing value is written as '-' by WriteText.
            writer.WriteText(forwardedForValues.FirstOrDefault()!);
            writer.WriteNewline();
        }

        void EnsureWriter(DateTimeOffset now)
        {
            // A new file is opened when the date changes or when no writer exists.
            if (now.Date == currentFileDate && writer != null)
                return;

            currentFileDate = now.Date;

            writer?.Dispose();

            DeleteOldLogs();
            writer = OpenNewLog(now);
        }

        void DiscardBrokenWriter()
        {
            try
            {
                writer!.Dispose();
            }
            catch (Exception)
            {
                //Don't bubble up.
            }

            writer = null;
        }

        IExtendedLogFormatWriter OpenNewLog(DateTimeOffset now)
        {
            var logPath = Path.Combine(logDirectory, LogFileNamePrefix + now.Date.ToString("yyyy-MM-dd") + LogFileNameSuffix);
            // Appends, so reopening on the same day adds to the existing file and writes the
            // header directives again.
            var writer = new ExtendedLogFormatWriter(new StreamWriter(logPath, true));
            writer.WriteDirective("Software", "Octopus Deploy " + OctopusApplication.Version);
            writer.WriteDirective("Version", "1.0");
            writer.WriteDirective("Date", clock.GetUtcTime());
            writer.WriteDirective("Fields", Fields);
            return writer;
        }

        void DeleteOldLogs()
        {
            // Names embed yyyy-MM-dd, so descending name order is newest first; all but the seven
            // newest are deleted, so ten files leave seven. This runs before the new day's file is
            // created.
            var oldFiles = fileSystem.EnumerateFiles(logDirectory, [LogFileNamePattern])
                .OrderByDescending(f => f)
                .Skip(7)
                .ToList();

            foreach (var oldFile in oldFiles)
                fileSystem.DeleteFile(oldFile, DeletionOptions.TryThreeTimesIgnoreFailure);
        }
    }
}
