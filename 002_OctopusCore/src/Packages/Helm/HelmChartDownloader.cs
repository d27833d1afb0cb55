/*
 * Downloads a Helm chart archive over HTTP into a "staging" subfolder of a caller-supplied
 * directory and returns the path of the written file. Fetch makes sure the "helm" and "staging"
 * subfolders exist, names the file from the package id and version, and sends a GET request. It
 * blocks on both the send and the body copy, and turns any non-success status into a
 * ControlledFailureException.
 */
using System;
using System.IO;
using System.Net.Http;
using Octopus.Core.Http;
using Octopus.Shared;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Octopus.Diagnostics;

namespace Octopus.Core.Packages.Helm
{
    public class HelmChartDownloader : IHelmChartDownloader
    {
        public HelmChartDownloader(HttpClient client, IOctopusFileSystem fileSystem)
        {
            FileSystem = fileSystem;
            Client = client;
        }

        public IOctopusFileSystem FileSystem { get; }
        public HttpClient Client { get; }

        public string Fetch(Uri url, string packageId, IVersion version, string directory, string username, string password, ILog log)
        {
            var tempFolder = Path.Combine(directory, "helm");
            if (!Directory.Exists(tempFolder))
                Directory.CreateDirectory(tempFolder);
            var stagingLocation = Path.Combine(directory, "staging");
            if (!Directory.Exists(stagingLocation))
                Directory.CreateDirectory(stagingLocation);
            // For package id "nginx" and a version whose string form is "1.2.3", this gives
            // "nginx.1.2.3.tgz". HelmPackageFeed relies on the ".tgz" ending.
            var fileName = $"{packageId}.{version}.tgz";
            var downloadStagingFile = Path.Combine(Path.Combine(directory, "staging"), fileName);

            var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
            // The credentials header is added only when a password is given. A null password means
            // an anonymous request, even if a username is set.
            if (password != null)
                requestMessage.Headers.AddAuthenticationHeader(username, password);

            using (var fileStream = FileSystem.OpenFile(downloadStagingFile, FileAccess.Write, FileShare.Read))
            using (var response = Client.SendAsync(requestMessage).GetAwaiter().GetResult())
            {
                // The status is checked before the body is copied, so a failed response never
                // writes its content into the staging file.
                if(!response.IsSuccessStatusCode)
                    throw new ControlledFailureException($"Helm failed to download the chart (Status Code {(int)response.StatusCode}). Reason: {response.ReasonPhrase}");
                response.Content.CopyToAsync(fileStream).GetAwaiter().GetResult();
            }

            return downloadStagingFile;
        }
    }
}
