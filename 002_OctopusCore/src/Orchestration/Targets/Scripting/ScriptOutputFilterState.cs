/*
 * Holds everything a script output filter needs to carry on later: a log category for each of the
 * debug, stderr and stdout streams, plus a parser state for each. The defaults are Verbose, Error
 * and Info. A null category means that stream's text is discarded.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Octopus.Data.Model;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.ExecutionsV2;

namespace Octopus.Core.Orchestration.Targets.Scripting
{
    public class ScriptOutputFilterState
    {
        public ScriptOutputFilterStateId Id { get; private set; } = new ScriptOutputFilterStateId();

        public LogCategory? Debug { get; set; } = LogCategory.Verbose;

        public LogCategory? Error { get; set; } = LogCategory.Error;

        public LogCategory? Output { get; set; } = LogCategory.Info;

        public ServiceMessageParserState OutputState { get; private set; } = new ServiceMessageParserState();

        public ServiceMessageParserState DebugState { get; private set; } = new ServiceMessageParserState();

        public ServiceMessageParserState ErrorState { get; private set; } = new ServiceMessageParserState();
    }

    public class ServiceMessageParserState
    {
        public SensitiveString BufferString
        {
            // Reads the buffer out as a SensitiveString. The setter clears the buffer first, so
            // its contents are replaced rather than added to.
            get => Buffer.ToString().ToSensitiveString();
            set => Buffer.Clear().Append(value.Value);
        }

        public ServiceMessageParser.State State { get; set; }

        /// <summary>
        /// NotMapped keeps the StringBuilder out of data mapping, so BufferString is the form that
        /// is stored.
        /// </summary>
        [NotMapped]
        public StringBuilder Buffer { get; init; } = new StringBuilder();
    }
}
