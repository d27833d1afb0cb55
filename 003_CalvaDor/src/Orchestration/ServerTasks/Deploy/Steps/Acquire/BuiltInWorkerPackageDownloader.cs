/*
 * Fetches one package through an ad hoc Calamari download-package command and reports where it
 * landed. The command is built lazily: the dispatcher invokes the builder lambda with its own
 * action handler context. The feed configuration and the OIDC services go into the builder so it
 * can attach credentials or a token. Location, hash and size come from the dispatch result, while
 * id and version are copied from the requested identity.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class BuiltInWorkerPackageDownloader : IBuiltInWorkerPackageDownloader
{
    readonly IAdHocActionDispatcher actionDispatcher;
    readonly IOidcTokenGenerator oidcTokenGenerator;
    readonly IFeedOidcContextProvider feedOidcContextProvider;

    public BuiltInWorkerPackageDownloader(IAdHocActionDispatcher actionDispatcher, IOidcTokenGenerator oidcTokenGenerator, IFeedOidcContextProvider feedOidcContextProvider)
    {
        this.actionDispatcher = actionDispatcher;
        this.oidcTokenGenerator = oidcTokenGenerator;
        this.feedOidcContextProvider = feedOidcContextProvider;
    }
    /// <summary>
    /// The returned StoredPackage describes the copy on the machine that ran the command, not a
    /// copy held by this process.
    /// </summary>
    public async Task<StoredPackage> Download(PackageIdentity packageIdentity, IPackageFeed packageFeed,
        ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var feed = packageFeed.GetConfiguration();

        var downloadResult = await actionDispatcher.Dispatch(
            null,
            new ActionHandlerCommandBuilder(context =>
                context.DownloadPackageViaCalamariCommand(
                    taskLog,
                    packageIdentity.Id,
                    packageIdentity.Version,
                    feed,
                    oidcTokenGenerator,
                    feedOidcContextProvider)),
            taskLog,
            cancellationToken);

        // DownloadedPackageActionResult pulls the remote full path, hash and size out of the raw
        // dispatch result.
        var output = new DownloadedPackageActionResult(downloadResult);
        return new StoredPackage(packageIdentity.Id, packageIdentity.Version, output.FullPathOnRemoteMachine,
            output.Hash, output.Size, "");
    }
}
