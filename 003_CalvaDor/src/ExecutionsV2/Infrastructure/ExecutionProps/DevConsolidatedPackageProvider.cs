/*
 * Locates the single locally built Calamari package zip in a developer-supplied directory and
 * loads it as the consolidated package. The directory comes from an environment variable read
 * once, when the type is initialised, so changing the variable later in the process has no effect.
 * IsEnabled reports whether that variable was set. GetConsolidatedPackage resolves the zip path,
 * wraps it in a stream provider from the injected factory delegate and hands that to the package
 * factory.
 */
using System;
using System.IO;
using System.Linq;
using Octopus.Calamari.ConsolidatedPackage;
using Octopus.Calamari.ConsolidatedPackage.Api;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Shared.Util;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public class DevConsolidatedPackageProvider : IConsolidatedPackageProvider
{
    /// <summary>
    /// Resolved once for the whole process; null means development package loading is off.
    /// </summary>
    static readonly string? DevPackagePath = ResolvePackagePath();

    static string? ResolvePackagePath()
    {
        var devPackagePath = Environment.GetEnvironmentVariable("OCTOPUS__Dev__CalamariPackagePath");
        // GetFullPath turns a relative value into an absolute path against the current working
        // directory, e.g. "out" run from /src becomes /src/out.
        return devPackagePath is null ? null : Path.GetFullPath(devPackagePath);
    }

    public static bool IsEnabled => DevPackagePath is not null;

    readonly IOctopusFileSystem fileSystem;
    readonly ConsolidatedPackageFactory packageFactory;
    readonly OctopusConsolidatedPackageStreamProvider.Factory consolidatedPackageStreamProviderFactory;

    public DevConsolidatedPackageProvider(IOctopusFileSystem fileSystem,
        ConsolidatedPackageFactory packageFactory,
        OctopusConsolidatedPackageStreamProvider.Factory consolidatedPackageStreamProviderFactory)
    {
        this.fileSystem = fileSystem;
        this.packageFactory = packageFactory;
        this.consolidatedPackageStreamProviderFactory = consolidatedPackageStreamProviderFactory;
    }

    public IConsolidatedPackage GetConsolidatedPackage()
    {
        var devCalamariPackagePath = GetConsolidatedPackagePath();
        var consolidatedPackageStreamProvider = this.consolidatedPackageStreamProviderFactory(devCalamariPackagePath);
        return this.packageFactory.LoadFrom(consolidatedPackageStreamProvider);
    }

    /// <summary>
    /// Requires exactly one match, so a stale older zip left next to a new build fails loudly
    /// instead of being picked silently. The null-forgiving DevPackagePath assumes IsEnabled is
    /// true when this runs.
    /// </summary>
    string GetConsolidatedPackagePath()
    {
        var pattern = "Calamari.*.zip";

        var dirPackages = fileSystem.EnumerateFiles(DevPackagePath!, pattern).ToArray();
        var filteredResult = dirPackages.ToList();
        var result = filteredResult.FirstOrDefault();
        switch (filteredResult.Count)
        {
            case 1:
                break;
            case 0:
                throw new Exception($"No files matching pattern {pattern} found in {DevPackagePath}. Ensure Calamari has been built with build-local.sh.");
            default:
                throw new Exception($"Multiple files matching pattern {pattern} found in {DevPackagePath}: {dirPackages.CommaSeparate()}");
        }

        // Only the single-match case reaches here, so the result is non-null.
        return result!;
    }
}
