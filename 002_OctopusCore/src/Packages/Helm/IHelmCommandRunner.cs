/*
 * Fetches a Helm chart, given by package id and version, from a URL into a directory using a
 * username and password, logs to the given log, and returns a string.
 */
using Octopus.Diagnostics;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Helm
{
    public interface IHelmCommandRunner
    {
        string Fetch(string url,
                     string packageId,
                     IVersion version,
                     string directory,
                     string username,
                     string password,
                     ILog log);
    }
}
