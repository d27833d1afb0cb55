/*
 * Writes one line per web request to a daily log file in a given directory, in the extended log
 * format whose columns are listed in Fields. RequestStarted must run first and store a stopwatch
 * in the request's Items. RequestFinished stops that stopwatch and then, under a lock, makes sure
 * a writer for today's UTC date is open before writing the entry. When the date changes it rolls
 * to a new file and prunes old ones. If writing fails, the writer is dropped so that a later
 * request reopens it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Nancy;
using Octopus.Core.Properties;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Diagnostics
{
    public class NancyRequestLogger
    {
        private const string LogFileNamePrefix = "Web-";
        private const string LogFileNameSuffix = ".log";
        /// <summary>
        /// The pattern matches only files this class names, so pruning leaves any other files in
        /// the directory alone.
        /// </summary>
        private const string LogFileNamePattern = LogFileNamePrefix + "*" + LogFileNameSuffix;
        /// <summary>
        /// The column order here must match the order of the writes in WriteEntry, or every column
        /// in the file would be mislabelled.
        /// </summary>
        private const string Fields = "date time cs-method cs-uri-stem s-port cs-username c-ip sc-status time-taken";

        private readonly string logDirectory;
        /// <summary>
        /// Guards writer and currentFileDate, which all concurrent requests share.
        /// </summary>
        private readonly object sync = new object();

        private IExtendedLogFormatWriter writer;
        /// <summary>
        /// UTC date of the open file, compared with each request's date to decide when to roll
        /// over.
        /// </summary>
        private DateTime currentFileDate;

        public NancyRequestLogger(string logDirectory)
        {
            if (logDirectory == null)
            {
                throw new ArgumentException(
                    GetType().Name + " cannot function without the HomeDirectory configured.", nameof(logDirectory));
            }

            this.logDirectory = logDirectory;
        }

        public void RequestStarted(NancyContext context)
        {
            // The key must match the one RequestFinished reads.
            context.Items["NancyRequestLogger.RequestStopwatch"] = Stopwatch.StartNew();
        }

        public void RequestFinished(NancyContext context)
        {
            var sw = (Stopwatch)context.Items["NancyRequestLogger.RequestStopwatch"];
            if (sw == null) return;
            sw.Stop();

            // Requests can finish on several threads at once, so the lock keeps entries from
            // interleaving and keeps the writer from being swapped mid-entry.
            lock (sync)
            {
                try
                {
                    var now = DateTimeOffset.UtcNow;
                    EnsureWriter(now);
                    WriteEntry(now, context, sw.Elapsed);
                }
                catch (Exception)
                {
                    // Logging errors are swallowed so they never fail the request. With writer set
                    // to null, the next EnsureWriter call opens the file again.
                    DiscardBrokenWriter();
                }
            }
        }

        private void WriteEntry(DateTimeOffset now, NancyContext context, TimeSpan elapsed)
        {
            writer.WriteDate(now);
            writer.WriteTime(now);
            writer.WriteText(context.Request.Method);
            writer.WriteText(context.Request.Url.Path);
            // When the URL has no explicit port, the port is inferred from the scheme: https gives
            // 443 and any other scheme gives 80.
            writer.WriteInteger(context.Request.Url.Port ?? (context.Request.Url.Scheme == "https" ? 443 : 80));
            writer.WriteText(context.CurrentUser?.UserName);
            writer.WriteText(context.Request.UserHostAddress);
            // A request with no response object is logged with status 500.
            writer.WriteInteger((int?)context.Response?.StatusCode ?? 500);
            writer.WriteTimeTaken(elapsed);
            writer.WriteNewline();
        }

        private void EnsureWriter(DateTimeOffset now)
        {
            // Returns early only when the date is unchanged and a writer exists, so a discarded
            // writer is reopened even on the same day.
            if (now.Date == currentFileDate && writer != null)
                return;

            currentFileDate = now.Date;
            writer?.Dispose();
            DeleteOldLogs();
            writer = OpenNewLog(now);
        }

        private void DiscardBrokenWriter()
        {
            try
            {
                writer.Dispose();
            }
            catch (Exception)
            {
            }

            writer = null;
        }

        private IExtendedLogFormatWriter OpenNewLog(DateTimeOffset now)
        {
            // The file is opened in append mode, so reopening on the same day continues the
            // existing file, and each open writes the header directives again.
            var result = new ExtendedLogFormatWriter(
                new StreamWriter(Path.Combine(logDirectory, LogFileNamePrefix + now.Date.ToString("yyyy-MM-dd") + LogFileNameSuffix), true));

            result.WriteDirective("Software", "Octopus Deploy " + OctopusApplication.Version);
            result.WriteDirective("Version", "1.0");
            // Uses the current time rather than the file's date, so the directive records when
            // this header block was written.
            result.WriteDirective("Date", DateTimeOffset.UtcNow);
            result.WriteDirective("Fields", Fields);
            return result;
        }

        private void DeleteOldLogs()
        {
            // File names embed yyyy-MM-dd, which sorts by date as a plain string. Descending order
            // therefore puts the newest first, and all but the seven newest are deleted.
            var logFiles = Directory.GetFiles(logDirectory, LogFileNamePattern).OrderByDescending(f => f).Skip(7).ToList();
            var fileSystem = new OctopusPhysicalFileSystem();
            foreach (var file in logFiles)
            {
                fileSystem.DeleteFile(file, DeletionOptions.TryThreeTimesIgnoreFailure);
            }
        }
    }
}
