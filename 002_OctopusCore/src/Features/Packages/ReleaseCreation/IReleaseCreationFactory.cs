/*
 * Declares release creation: one async call fills in and creates a release, and a synchronous call
 * works out a version string from a template.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Octopus.Variables;

namespace Octopus.Core.Features.Packages.ReleaseCreation;

public interface IReleaseCreationFactory
{
    /// <summary>
    /// The principal is optional and defaults to null, which is why it comes after the
    /// CancellationToken.
    /// </summary>
    Task FillAndCreateRelease(IOctopusQueryExecutor queryExecutor, ProjectReference projectReference, Release release, CancellationToken cancellationToken, IOctopusPrincipalInternal? octopusPrincipal = null);

    string GetVersionFromTemplate(
        Project project,
        ReleaseDeploymentSettings deploymentSettings,
        ChannelId channelId,
        VariableCollection variables,
        IReadOnlyCollection<Release> latestChannelReleases,
        IReadOnlyCollection<Channel> allChannels
    );
}
