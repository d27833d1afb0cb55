/*
 * Builds the extra deployment variables for a Docker image: the fully qualified image name, the
 * registry host and the version, the feed credentials when a username is set, and one variable per
 * label found in the image manifest. Contribute fills the dictionary and then awaits
 * ExtractManifestLabels. That method asks a DockerImageLabelResolver, built from the injected
 * registry client, for the labels. Every exception thrown while resolving is logged at verbose
 * level and becomes an empty result, so missing labels never stop the other variables from being
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Docker;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using Octopus.Shared;
using Octopus.Variables;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Docker
{
    public class DockerAdditionalVariablesContributor
    {
        readonly IDockerRegistryOAuthClient client;
        readonly ITaskLog log;

        public DockerAdditionalVariablesContributor(IDockerRegistryOAuthClient client, ITaskLog log) =>
            (this.client, this.log) = (client, log);

        /// <summary>
        /// Variable names are fixed keys, and a label 'maintainer' becomes
        /// 'Image.Labels[maintainer]'. The version string is computed once and shared by the image
        /// name and 'Version'; a null ToString result is treated as an empty string.
        /// </summary>
        public async Task<Dictionary<string, PropertyValue>> Contribute(DockerFeed feed, string packageId, IVersion version, CancellationToken cancellationToken)
        {
            var versionStr = version.ToString() ?? "";
            var variables = new Dictionary<string, PropertyValue>
            {
                ["Image"] = new PropertyValue(DockerImageNaming.GetFullyQualifiedImageName(feed, packageId, versionStr), false),
                ["Registry"] = new PropertyValue(DockerImageNaming.GetRegistryHostSegment(feed), false),
                ["Version"] = new PropertyValue(versionStr, false),
            };

            // Credentials are added only when a username is set. The password is the only value
            // built with the flag set to true, and it is null when the feed has no password.
            if (!string.IsNullOrEmpty(feed.Username))
            {
                variables["Feed.UserName"] = new PropertyValue(feed.Username, false);
                variables["Feed.Password"] = new PropertyValue(feed.Password?.Value, true);
            }

            (await ExtractManifestLabels(feed, packageId, version, cancellationToken)).ForEach(l =>
            {
                variables["Image.Labels[" + l.Key + "]"] = new PropertyValue(l.Value, false);
            });

            return variables;
        }

        /// <summary>
        /// Catch filters are tried in order, so a 404 gets the manifest-list message even on a
        /// docker.io feed without a password. Exceptions from constructing the resolver happen
        /// before the try and reach the caller.
        /// </summary>
        async Task<Dictionary<string, string>> ExtractManifestLabels(DockerFeed feed, string packageId, IVersion version, CancellationToken cancellationToken)
        {
            var resolver = new DockerImageLabelResolver(client, feed, packageId, version);
            try
            {
                return await resolver.ResolveLabels(cancellationToken);
            }
            catch (DockerOAuthException exception) when (exception.ResponseMessage?.StatusCode == HttpStatusCode.NotFound)
            {
                log.Verbose("Unable to extract labels from the image manifest for '" + packageId + "'; they will not be included in the deployment variables.\r\n" +
                    "The Docker image being referenced might be a manifest list (or \"multi-arch image\") and not a specific image.\r\n" +
                    "Ensure that a specific image is being referenced to use extracted manifest information.");
            }
            catch (DockerOAuthException) when (feed.FeedUri?.EndsWith("docker.io", StringComparison.OrdinalIgnoreCase) == true && string.IsNullOrWhiteSpace(feed.Password?.Value))
            {
                log.Verbose("Unable to extract labels from the image manifest for '" + packageId + "'; they will not be included in the deployment variables: " +
                    "Docker Hub does not support retrieving manifest information for public feeds without credentials.");
            }
            catch (ControlledFailureException ex)
            {
                log.Verbose("Unable to extract labels from the image manifest for '" + packageId + "'; they will not be included in the deployment variables: " + ex.Message);
            }
            catch (Exception ex)
            {
                log.Verbose(ex, "Unable to extract labels from the image manifest for '" + packageId + "'; they will not be included in the deployment variables.");
            }

            return [];
        }
    }
}
