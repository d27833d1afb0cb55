/*
 * Whether a package search accepts similar packages or only an exact match.
 */
namespace CalvaDor.Orchestration.Targets.Common;

public enum PackageSearchOptions
{
    FindSimilarPackages,
    ExactMatch
}
