/*
 * Fetches one chart version from a repository URL into a directory, with optional username and
 * password.
 */
using System;
using Octopus.Diagnostics;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Helm;

public interface IHelmChartDownloader
{
    string Fetch(
        Uri url,
        string packageId,
        IVersion version,
        string directory,
        string? username,
        string? password,
        ILog log);
}
