using System;

namespace CalvaDor.Web.Infrastructure.Diagnostics
{
    /// <summary>
    /// Writes entries in extended log file format, field by field, and must be disposed after use.
    /// </summary>
    public interface IExtendedLogFormatWriter : IDisposable
    {
        /// <summary>
        ///     Writes a directive to the log file
        /// </summary>
        /// <param name="name">Directive name.</param>
        /// <param name="value">Directive value.</param>
        void WriteDirective(string name, string value);

        /// <summary>
        ///     Writes a directive to the log file
        /// </summary>
        /// <param name="name">Directive name.</param>
        /// <param name="value">Directive value.</param>
        void WriteDirective(string name, DateTimeOffset value);

        /// <summary>
        ///     Writes the time portion to the log file
        /// </summary>
        /// <param name="time">Time to write</param>
        void WriteTime(DateTimeOffset time);

        /// <summary>
        ///     Writes the date portion to the log file
        /// </summary>
        /// <param name="date">Date to write</param>
        void WriteDate(DateTimeOffset date);

        /// <summary>
        ///     Writes a string value to the log file, encloed in quotes if necessary
        /// </summary>
        /// <param name="value">String to write</param>
        void WriteText(string value);

        /// <summary>
        ///     Writes an integer to the log file
        /// </summary>
        /// <param name="value">Number to write</param>
        void WriteInteger(int? value);

        /// <summary>
        ///     Writes the time taken value to the log file, calculated as the total time in milli-seconds
        /// </summary>
        /// <param name="time">Time elapsed</param>
        void WriteTimeTaken(TimeSpan time);

        /// <summary>
        ///     Writes an end of line character to the log file
        /// </summary>
        void WriteNewline();
    }
}
