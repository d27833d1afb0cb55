// The rest of UnsupportedFeedTypesUsedV2CompatibilityRule (CompatibleFeedTypes and CheckForIncompatibilityReason), which no part held: written from its use in the rule.
using System.Linq;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public partial class UnsupportedFeedTypesUsedV2CompatibilityRule
{
    static UnsupportedFeedTypesUsedV2CompatibilityRule()
    {
        CompatibleFeedTypes =
        [
            FeedType.BuiltIn,
            FeedType.NuGet,
            FeedType.Maven,
            FeedType.GitHub,
            FeedType.Helm,
            FeedType.Docker,
            FeedType.OciRegistry,
            FeedType.AwsElasticContainerRegistry,
            FeedType.AzureContainerRegistry,
            FeedType.GoogleContainerRegistry,
            FeedType.S3,
            FeedType.ArtifactoryGeneric,
            FeedType.Npm,
            FeedType.GcsStorage
        ];
    }

    /// <summary>
    /// Reports one incompatibility per feed type outside CompatibleFeedTypes that the process's
    /// package references resolve to. References that match no feed (such as variable
    /// expressions) are not judged here.
    /// </summary>
    static V2PipelineCompatibilityRuleResult CheckForIncompatibilityReason(IProcess process, IReadOnlyDocumentStore<Feed, string> feedDocumentStore)
    {
        var feedIdOrNames = process.GetAllResolvedActions()
            .SelectMany(a => a.Packages)
            .Where(p => !string.IsNullOrWhiteSpace(p.FeedIdOrName?.Value))
            .Select(p => p.FeedIdOrName)
            .Distinct()
            .ToArray();
        if (feedIdOrNames.Length == 0)
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();

        var feeds = FeedIdOrNameFinder.Find(feedDocumentStore.Query().ToList(), feedIdOrNames).Feeds;
        var unsupportedFeedTypes = feeds.Select(f => f.FeedType)
            .Where(t => !CompatibleFeedTypes.Contains(t))
            .Distinct()
            .ToArray();

        return V2PipelineCompatibilityRuleResult.From(unsupportedFeedTypes.Select(t =>
            IncompatibilityReason.Create(EEPSFeatures.FeedTypes(t), "Deployment process uses a package from an unsupported feed type {FeedType}", t)));
    }
}
