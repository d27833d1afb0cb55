/*
 * Creates a server log writer for a given root correlation id.
 */
using Octopus.Core.Model.Logging;

namespace CalvaDor.Orchestration.Logging;

public interface IWriterBuilder
{
    IServerLogWriter BuildWriter(RootCorrelationId rootCorrelationId);
}
