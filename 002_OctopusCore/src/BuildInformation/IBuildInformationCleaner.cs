/*
 * Runs a clean-up of build information, given the package references that releases still use, and
 * reports progress to a task log.
 */
using Octopus.Core.Packages.Retention;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.BuildInformation;

public interface IBuildInformationCleaner
{
    Task Execute(IReadOnlyCollection<RetainPackageReference> packagesUsedByReleases, CancellationToken cancellationToken, ITaskLog taskLog);
}
