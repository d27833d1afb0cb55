/*
 * Declares the retention step that cleans the built-in package repository, given the packages
 * shown on the dashboard and the packages in use, and writes progress to a task log.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages.Retention;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.BuiltInFeed
{
    public interface IBuiltInPackageRepositoryCleaner
    {
        Task Execute(
            IReadOnlyCollection<RetainPackageReference> packagesOnDashboard,
            IReadOnlyCollection<RetainPackageReference> packagesBeingUsed,
            CancellationToken taskContextCancellationToken,
            ITaskLog taskLog);
    }
}
