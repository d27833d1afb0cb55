/*
 * Works out which package versions an execution needs for a platform: a CalamariPackage of the
 * given flavour, the OctoDiff tool package, and one package for each deployment tool that applies.
 * Versions come either from a preloaded AvailablePackages set or from the bundled package store,
 * depending on a flag fixed at construction. ResolveAll settles the platform once and uses it for
 * every lookup.
 */
using ResolvedDeploymentPackages = CalvaDor.ExecutionsV2.Model.ResolvedDeploymentPackages;
using System;
using System.Collections.Generic;
using System.Linq;
using Nito.Disposables.Internals;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using Octopus.Shared;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

public class DeploymentPackageResolver : IDeploymentPackageResolver
{
    private readonly IBundledPackageStore bundledPackageStore;
    /// <summary>
    /// When true, versions are read from availablePackages, which must then be non-null. When
    /// false, availablePackages is ignored.
    /// </summary>
    private readonly bool useAvailablePackages;
    private readonly AvailablePackages? availablePackages;

    public DeploymentPackageResolver
    (
        IBundledPackageStore bundledPackageStore,
        AvailablePackages? availablePackages,
        bool useAvailablePackages
    )
    {
        this.bundledPackageStore = bundledPackageStore;
        this.useAvailablePackages = useAvailablePackages;
        this.availablePackages = availablePackages;
    }

    public ResolvedDeploymentPackages ResolveAll(
        CalamariFlavour flavour,
        IEnumerable<IDeploymentTool> tools,
        string? toolPlatform,
        ExecutionTargetDetails? executionTargetDetails,
        CalamariPlatformConstraint constraint,
        ITaskLog taskLog
    )
    {
        // An explicit toolPlatform wins. Otherwise the target's resolved platform is used, and
        // "win-x64" is the fallback when there are no target details or they resolve to null.
        toolPlatform ??= executionTargetDetails?.ResolveTargetPlatform() ?? "win-x64";
        var calamariVersion = GetCalamariPackageVersion(flavour, toolPlatform, taskLog);
        var octoDiffVersion = GetOctoDiffPackageVersion(toolPlatform);
        // Tools for which GetPackage returns null because they lack the platform are dropped here
        // rather than failing the resolution.
        var toolVersions = tools
            .Select(t => GetPackage(t, toolPlatform))
            .WhereNotNull()
            .ToArray();

        return new ResolvedDeploymentPackages
        (
            calamariVersion,
            octoDiffVersion,
            toolVersions,
            toolPlatform
        );
    }

    CalamariPackageVersion GetCalamariPackageVersion(CalamariFlavour calamari, string platform, ITaskLog taskLog)
    {
        var calamariVersion = useAvailablePackages
            ? availablePackages!.GetVersion(calamari)
            : bundledPackageStore.GetVersion(calamari);

        var calamariFilename = calamari.Id;
        // Only win-x64 gets an executable file name. A flavour with id "F" becomes "F.exe" with
        // package id "F.win-x64", while on "linux-x64" it stays "F" with package id "F.linux-x64".
        if (platform == "win-x64")
            calamariFilename += ".exe";

        var packageId = calamari.Id + "." + platform;
        var package = new CalamariPackage(calamari, packageId, calamariFilename);

        taskLog.Verbose("Using " + package.Id + " " + calamariVersion);

        return new CalamariPackageVersion(package, calamariVersion);
    }

    static OctoDiffPackageVersion GetOctoDiffPackageVersion(string platform)
    {
        // The OctoDiff package comes straight from the tool's compatible package for the platform
        // and is not looked up in the bundled store or in availablePackages here, so
        // useAvailablePackages does not affect it.
        var octoDiffPackage = new OctoDiffDeploymentTool().GetCompatiblePackage(platform);
        if (octoDiffPackage is null)
        {
            throw new ThisShouldNeverHappenException(
                typeof(OctoDiffDeploymentTool),
                "OctoDiffDeploymentTool should never return null from GetCompatiblePackage.", $"Platform: {platform}");
        }

        return new OctoDiffPackageVersion(octoDiffPackage);
    }

    /// <summary>
    /// Returns null to skip a tool that lacks the platform, except on win-x64, where every tool
    /// goes on to the lookup. A tool with no compatible package, or a package with no version in
    /// the chosen source, stops the resolution with a ControlledFailureException.
    /// </summary>
    DeploymentToolPackageVersion? GetPackage(IDeploymentTool tool, string platform)
    {
        // We want the Octopus.Tentacle package to work like all tool packages except for one key difference, we always return the package
        // whether or not it supports the platform as `win-x64` has a conventional bootstrapping script that will be used to install the tools for all win platforms.
        if (platform != "win-x64" && !tool.SupportedPlatforms.Contains(platform))
            return null;

        var package = tool.GetCompatiblePackage(platform);
        if (package is null)
            throw new ControlledFailureException($"Could not find a package for the tool {tool.ToolId} that is compatible with the '{platform}' platform");

        var version = useAvailablePackages
            ? availablePackages!.GetVersion(package)
            : bundledPackageStore.GetVersion(package);

        if (version == null)
        {
            throw new ControlledFailureException(
                $"The package {package.Id} was not found in the internal feed");
        }

        return new DeploymentToolPackageVersion(package, version);
    }
}
