/*
 * Resolves the package feed for a package identity and gathers extra variables for it as
 * PropertyValue entries under string keys.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace Octopus.Core.Packages;

public interface IPackageFeedProvider
{
    IPackageFeed GetPackageFeedFor(PackageIdentity identifier);

    Task<Dictionary<string, PropertyValue>> AdditionalVariables(PackageIdentity identifier, ITaskLog log, CancellationToken cancellationToken);
}
