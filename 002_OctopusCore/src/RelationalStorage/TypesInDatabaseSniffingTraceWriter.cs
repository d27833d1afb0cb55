using System;
using System.Diagnostics;
using Newtonsoft.Json.Serialization;
using Serilog;

namespace Octopus.Core.RelationalStorage
{
    /// <summary>
    /// Catches the serializer's "Writing type name" trace messages to learn which type names end up
    /// in stored JSON.
    /// </summary>
    public class TypesInDatabaseSniffingTraceWriter : ITraceWriter
    {
        readonly ILogger logger;
        readonly ITypesInDatabaseRecorder recorder;

        public TypesInDatabaseSniffingTraceWriter(ILogger logger, ITypesInDatabaseRecorder recorder)
        {
            this.logger = logger;
            this.recorder = recorder;
        }

        /// <summary>
        /// Verbose is required, since the type-name messages only arrive at that level.
        /// </summary>
        public TraceLevel LevelFilter => TraceLevel.Verbose;
        public void Trace(TraceLevel level, string message, Exception ex)
        {
            if (message.StartsWith("Writing type name", StringComparison.Ordinal))
            {
                // The message reads "Writing type name '{name}' for {type}." followed by the path, so
                // the name is the text between the first quote and the "' for " that follows it.
                var start = message.IndexOf('\'') + 1;
                var end = message.IndexOf("' for ", start, StringComparison.Ordinal);
                var typeName = start > 0 && end > start ? message[start..end] : message[18..];
                logger.Verbose("Type {TypeName} was written to the database", typeName);
                recorder.Record(typeName);
            }
        }
    }
}
