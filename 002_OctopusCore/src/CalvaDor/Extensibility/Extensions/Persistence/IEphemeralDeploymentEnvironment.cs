using System.Collections.Generic;
using Octopus.Core.Model.Environments;

namespace CalvaDor.Extensibility.Extensions.Persistence;

/// <summary>
/// An ephemeral environment as a query sees it: its name, its tags and its status, so queries can
/// match it by tags and group it by status or name.
/// </summary>
public interface IEphemeralDeploymentEnvironment
{
    string Name { get; }

    IEnumerable<string> Tags { get; }

    EphemeralEnvironmentProjectStatus Status { get; }
}
