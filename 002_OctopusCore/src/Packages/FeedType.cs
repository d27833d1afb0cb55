/*
 * Lists the package feed kinds with explicit numeric values from None at 0 to GcsStorage at 15, so
 * each number stays fixed.
 */
namespace Octopus.Core.Packages;

public enum FeedType
{
    None = 0,
    NuGet = 1,
    Docker = 2,
    Maven = 3,
    OctopusProject = 4,
    GitHub = 5,
    Helm = 6,
    OciRegistry = 7,
    AwsElasticContainerRegistry = 8,
    BuiltIn = 9,
    S3 = 10,
    AzureContainerRegistry = 11,
    GoogleContainerRegistry = 12,
    ArtifactoryGeneric = 13,
    Npm = 14,
    GcsStorage = 15
}
