/*
 * A package feed that contributes extra variables for a specific package id and version, returned
 * as PropertyValue entries under string keys.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;
using Octopus.Versioning;

namespace Octopus.Core.Packages;

public interface IPackageFeedWithContributedVariables : IPackageFeed
{
    Task<Dictionary<string, PropertyValue>> AdditionalVariables(string packageId, IVersion version, ITaskLog taskLog, CancellationToken cancellationToken);
}
