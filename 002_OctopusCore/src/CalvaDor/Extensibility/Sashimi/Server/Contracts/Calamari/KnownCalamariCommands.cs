/*
 * Constant command names passed to the deployment tool; being const, their values are copied into
 * each calling assembly at build time, so changing one needs callers rebuilt.
 */
namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;

/// <summary>
/// Names of the deployment tool's commands, each the member's name in kebab case.
/// </summary>
public static class KnownCalamariCommands
{
    public const string ApplyDelta = "apply-delta";
    public const string CommitToGit = "commit-to-git";
    public const string DownloadPackage = "download-package";
    public const string FindPackage = "find-package";
    public const string PerformPackageRetention = "perform-package-retention";
    public const string RegisterPackageUse = "register-package-use";
    public const string RunScript = "run-script";
    public const string TransferPackage = "transfer-package";
    /// <summary>
    /// UpdateArgoCDAppImages and UpgradeArgoCDAppImages differ by one word and are separate
    /// commands.
    /// </summary>
    public const string UpdateArgoCDAppImages = "update-argocd-app-images";
    public const string UpdateArgoCDAppManifests = "update-argocd-app-manifests";
    public const string UpgradeArgoCDAppImages = "upgrade-argocd-app-images";
}
