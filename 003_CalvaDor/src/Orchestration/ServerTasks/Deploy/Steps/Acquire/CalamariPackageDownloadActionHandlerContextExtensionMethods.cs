/*
 * Builds, but does not run, the Calamari DownloadPackage command for one package from one feed.
 * Fixed arguments go on first: package id, version and version format, feed type, id and URI, plus
 * retry settings. Optional credentials and a force-download flag are added only when present or
 * asked for. Feed capabilities, found by type tests, then add a region variable and OIDC
 * variables. With OIDC, a fresh JWT is generated here through the supplied token generator and
 * context provider. The caller gets the builder back and decides when to dispatch it.
 */
using Octopus.Core.Authentication;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public static class CalamariPackageDownloadActionHandlerContextExtensionMethods
{
    public static ICalamariCommandBuilder DownloadPackageViaCalamariCommand(
        this IActionHandlerContext context,
        ITaskLog taskLog,
        string packageId,
        IVersion version,
        IFeed feed,
        IOidcTokenGenerator oidcTokenGenerator,
        IFeedOidcContextProvider feedOidcContextProvider,
        PackageCachePolicy packageCachePolicy = PackageCachePolicy.UseCache)
    {
        // Feeds without retry settings get exactly one attempt and no backoff, so Calamari
        // receives explicit values in every case.
        var attemptCount = 1;
        var backoffSeconds = 0;
        if (feed is IFeedWithDownloadRetries feedWithRetries)
        {
            attemptCount = feedWithRetries.DownloadAttempts;
            backoffSeconds = feedWithRetries.DownloadRetryBackoffSeconds;
        }

        // A null acquisition URI becomes an empty string, so the feedUri argument is always
        // passed.
        var feedUri = feed.GetFeedUriForAcquisition() ?? string.Empty;

        // The version format goes with the version string so the string can be read back with the
        // same versioning scheme. Isolation is Exclusive for every download this builder makes.
        var downloadPackageCommandBuilder = context.CalamariCommand(CalamariFlavours.CalamariStandard, KnownCalamariCommands.DownloadPackage)
                                                   .WithArgument("packageId", packageId)
                                                   .WithArgument("packageVersion", version.ToString())
                                                   .WithArgument("packageVersionFormat", version.Format.ToString())
                                                   .WithArgument("feedType", feed.FeedType.ToString())
                                                   .WithArgument("feedId", feed.Id)
                                                   .WithArgument("feedUri", feedUri)
                                                   .WithArgument("attempts", attemptCount.ToString())
                                                   .WithArgument("attemptBackoffSeconds", backoffSeconds.ToString())
                                                   .WithIsolation(ExecutionIsolation.Exclusive);

        // Blank or whitespace-only usernames are left out rather than passed as empty arguments.
        if (!string.IsNullOrWhiteSpace(feed.Username))
        {
            downloadPackageCommandBuilder = downloadPackageCommandBuilder.WithArgument("feedUsername", feed.Username);
        }

        // The null-conditional read covers a feed with no Password object at all. In that case the
        // argument is omitted, just as for a blank value.
        if (!string.IsNullOrWhiteSpace(feed.Password?.Value))
        {
            downloadPackageCommandBuilder = downloadPackageCommandBuilder.WithArgument("feedPassword", feed.Password?.Value);
        }

        // Only BypassCache adds the valueless forcePackageDownload flag. The default UseCache adds
        // nothing.
        if (packageCachePolicy == PackageCachePolicy.BypassCache)
        {
            downloadPackageCommandBuilder = downloadPackageCommandBuilder.WithArgument("forcePackageDownload");
        }

        if (feed is IFeedWithRegion feedWithRegion)
        {
            // The final false marks the region as not sensitive.
            downloadPackageCommandBuilder.WithVariable("Region", feedWithRegion.Region, false);
        }

        // OIDC feeds can get several groups of variables. The JWT and Audience need OidcDetails
        // and a concrete Feed. The cloud-specific variables below are added by feed type even when
        // OidcDetails is null.
        if (feed is IOidcFeedAuthentication feedWithOidcFeedAuthentication)
        {
            if (feedWithOidcFeedAuthentication.OidcDetails is not null)
            {
                if (feed is Feed genericFeed)
                {
                    var openIdConnectContext = feedOidcContextProvider.CreateContext(genericFeed);
                    // The token is generated at build time, so it is fixed when this method runs,
                    // not when the command later runs.
                    var token = oidcTokenGenerator.GenerateOidcToken(openIdConnectContext).Value.Token;

                    // Only the JWT is marked sensitive. Audience and the cloud identifiers that
                    // follow are plain variables.
                    downloadPackageCommandBuilder.WithVariable("Jwt", token, true);
                    downloadPackageCommandBuilder.WithVariable("Audience",
                        feedWithOidcFeedAuthentication.OidcDetails.Audience, isSensitive: false);
                }
            }

            if (feed is AwsElasticContainerRegistryFeed awsElasticContainerRegistryFeed)
            {
                // SessionDuration falls back to the string "3600" when OidcDetails or its duration
                // is null. RoleArn has no fallback and may be passed as null.
                downloadPackageCommandBuilder.WithVariable("SessionDuration",
                    awsElasticContainerRegistryFeed.OidcDetails?.SessionDuration ?? "3600", isSensitive: false);
                downloadPackageCommandBuilder.WithVariable("RoleArn", awsElasticContainerRegistryFeed.OidcDetails?.RoleArn, isSensitive: false);
            }

            if (feed is AzureContainerRegistryFeed azureContainerRegistryFeed)
            {
                downloadPackageCommandBuilder.WithVariable("ClientId", azureContainerRegistryFeed.OidcDetails?.ClientId, isSensitive: false);
                downloadPackageCommandBuilder.WithVariable("TenantId", azureContainerRegistryFeed.OidcDetails?.TenantId, isSensitive: false);
            }
        }

        return downloadPackageCommandBuilder;
    }
}
