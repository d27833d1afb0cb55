/*
 * Supplies the fixed names, icon settings and file locations used to build and deploy a sample
 * project, plus helpers that derive per-environment and per-release names from them. The two
 * static path fields are computed once, when the class is first used, from the location of the
 * assembly that defines CreateSampleProjectBffCommandHandler.
 */
using Octopus.Shared.Util;
using IOPath = System.IO.Path;

namespace Octopus.Core.Features.Onboarding
{
    public static class SampleProjectConstants
    {
        public const string LifecycleName = "Sample Lifecycle";
        public const string DeploymentTargetRoleName = "sample-app-server";
        public const string ProjectGroupName = "Sample Project Group";
        public const string PackageStepName = "Deploy your code";
        public const string DevEnvironmentName = "Development";
        public const string StagingEnvironmentName = "Staging";
        public const string ProductionEnvironmentName = "Production";
        public const string ProjectIcon = "map-signs";
        public const string ProjectIconColour = "#5E2EA2";
        public const string PackageFolderName = "samples";

        const string DeploymentTargetNameBase = "Sample Target";
        const string RunbookNameBase = "Sample Runbook";
        public const string PackageNameBase = "sample-package";

        /// <summary>
        /// The environment name goes in parentheses, so "Staging" gives "Sample Target (Staging)".
        /// The historical log writer calls this too when it names its target block.
        /// </summary>
        public static string GetDeploymentTargetName(string environmentName) => $"{DeploymentTargetNameBase} ({environmentName})";
        public static string GetRunbookName() => RunbookNameBase;

        /// <summary>
        /// Release "0.0.1" gives "sample-package.0.0.1.zip". Only the version part changes between
        /// releases.
        /// </summary>
        public static string GetPackageNameForRelease(string releaseNumber) => $"{PackageNameBase}.{releaseNumber}.zip";

        /// <summary>
        /// The folder is the directory holding that handler's assembly plus a literal "samples"
        /// subfolder. Being static readonly, it is resolved once per process.
        /// </summary>
        public static readonly string PackageFolderPath = IOPath.Combine(IOPath.GetDirectoryName(typeof(CreateSampleProjectBffCommandHandler).Assembly.FullLocalPath()), "samples");

        public static readonly string OriginalPackagePath = IOPath.Combine(PackageFolderPath, "sample-project-package.zip");
    }
}
