using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Variables;

namespace Octopus.Core.Features.Variables;

/// <summary>
/// Release and runbook snapshot loads take the process and principal explicitly, so variables
/// depend on who runs it.
/// </summary>
public interface IVariableLoader
{
    /// <summary>
    /// Loads variables for a release for an in-progress deployment
    /// Annotates operation for tracing.
    /// </summary>
    /// <param name="projectReference">Used for resolving project and library variable sets</param>
    /// <param name="channel">Used for resolving channel-specific variables (for library packages)</param>
    /// <param name="release">Used for getting step packages and package version resolution</param>
    Task<VariableCollection> Load(
        ProjectReference projectReference,
        Channel channel,
        IProcess process,
        IOctopusPrincipal octopusPrincipal,
        Release release,
        CancellationToken cancellationToken
    );

    /// <summary>
    /// Loads variables for a release, with no in-progress deployment context
    /// </summary>
    Task<VariableCollection> LoadForRelease(Release release, CancellationToken cancellationToken);

    /// <summary>
    /// Loads variables for a runbook snapshot for in-progress deployment
    /// </summary>
    /// <param name="projectReference">Project for scoping library variable sets</param>
    /// <param name="runbook">used for resolving referenced script modules and determining runbook project</param>
    /// <param name="runbookSnapshot">used for package/step resolution and featured library set ids</param>
    Task<VariableCollection> LoadForRunbookSnapshot(
        ProjectReference projectReference,
        Runbook runbook,
        IProcess process,
        IOctopusPrincipal octopusPrincipal,
        RunbookSnapshot runbookSnapshot,
        CancellationToken cancellationToken
    );
}
