/*
 * Writes request logs in the extended log file format: header directives as '#Name: value' lines,
 * then entries whose fields are separated by tabs. isStartOfLine lets each field writer skip the
 * tab before the first field of a line, and WriteNewline ends the line, flushes it and resets that
 * flag. Callers write fields in the order given by their Fields directive and then call
 * WriteNewline.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Octopus.Core.Extensions;

namespace CalvaDor.Web.Infrastructure.Diagnostics
{
    // https://msdn.microsoft.com/en-us/library/ms525807(v=vs.90).aspx
    public class ExtendedLogFormatWriter : IExtendedLogFormatWriter
    {
        readonly TextWriter output;
        /// <summary>
        /// Starts true so the first field on a new writer gets no leading tab.
        /// </summary>
        bool isStartOfLine = true;

        public ExtendedLogFormatWriter(TextWriter output)
        {
            this.output = output;
        }
        
        public void WriteDirective(string name, string value)
        {
            output.Write('#');
            output.Write(name);
            output.Write(": ");
            output.Write(value);
            WriteNewline();
        }

        public void WriteDirective(string name, DateTimeOffset value)
        {
            output.Write('#');
            output.Write(name);
            output.Write(": ");
            output.Write(FormatDate(value));
            output.Write(' ');
            output.Write(FormatTime(value));
            WriteNewline();
        }

        public void WriteDate(DateTimeOffset date)
        {
            Separator();
            output.Write(FormatDate(date));
        }

        public void WriteTime(DateTimeOffset time)
        {
            Separator();
            output.Write(FormatTime(time));
        }

        public void WriteInteger(int? value)
        {
            Separator();
            // A null value is written as '-', so the column is still present.
            output.Write((value.HasValue ? value.Value.ToString() : null) ?? "-");
        }

        public void WriteTimeTaken(TimeSpan time)
        {
            // The cast truncates: 1.9 ms is logged as 1.
            WriteInteger((int)time.TotalMilliseconds);
        }

        static string FormatDate(DateTimeOffset date)
        {
            // Converted to UTC first, so 01:30 at offset +02:00 is logged as 23:30 on the previous
            // day.
            return date.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        static string FormatTime(DateTimeOffset time)
        {
            return time.UtcDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public void WriteText(string value)
        {
            Separator();
            if (string.IsNullOrWhiteSpace(value))
                value = "-";
            else if (HasUnprintableCharacters(value))
                value = RemoveUnprintableCharacters(value);
            output.Write(value);
        }
        
        static string RemoveUnprintableCharacters(string value)
        {
            var s = new StringBuilder(value.Length);
            foreach (var c in value)
                s.Append(IsUnprintableCharacter(c) ? '+' : c);
            return s.ToString();
        }

        static bool HasUnprintableCharacters(string value)
        {
            return value.Any(t => IsUnprintableCharacter(t));
        }

        static bool IsUnprintableCharacter(char c)
        {
            return char.IsControl(c) || char.IsWhiteSpace(c);
        }

        void Separator()
        {
            if (isStartOfLine)
            {
                isStartOfLine = false;
                return;
            }
            
            output.Write('\t');
        }

        public void WriteNewline()
        {
            output.WriteLine();
            // Flushing per line puts each entry in the file at once instead of when a buffer
            // fills.
            output.Flush();
            isStartOfLine = true;
        }

        public void Dispose()
        {
            // The writer owns output and disposes it.
            output.Dispose();
        }
    }
}
