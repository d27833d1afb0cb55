/*
 * Exposes the scope string for environment variable configuration.
 */
namespace Octopus.Core.Configuration;

public interface IEnvironmentVariableConfiguration
{
    string Scope { get; }
}
