/*
 * Repository key that builds a directory path and a telemetry identifier.
 */
namespace Octopus.Core.Git.Repositories;

public interface IGitRepositoryKey
{
    string BuildRepositoryDirectoryPath(string workingDirectory);

    string CreateTelemetryIdentifier();
}
