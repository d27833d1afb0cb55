/*
 * Summarises the role strings on deployment targets for telemetry: total and distinct counts,
 * length statistics, punctuation and comma usage, and the average number of roles per target. The
 * two public methods only pick the scope, either one space or all space partitions, and hand it to
 * CountTargetTags. Unlike the other collectors, the returned keys are fixed names not prefixed
 * with TelemetryKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class TargetTagStatisticsCollector : ISpaceTelemetryCollectionCollector
    {
        public TargetTagStatisticsCollector(IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetStore)
        {
            DeploymentTargetStore = deploymentTargetStore;
        }

        public IReadOnlyDocumentStore<DeploymentTarget, string> DeploymentTargetStore { get; }
        public string TelemetryKey => "TargetTagStatistics";

        public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken) =>
            await CountTargetTags(DeploymentTargetStore.ForSpace(spaceId), cancellationToken);

        public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken) =>
            await CountTargetTags(DeploymentTargetStore.ForAllSpacePartitions(), cancellationToken);

        static async Task<Dictionary<string, object>> CountTargetTags(IReadOnlyDocumentStore<DeploymentTarget, string> scopedDeploymentTargetStore, CancellationToken cancellationToken)
        {
            // ef core issue https://github.com/dotnet/efcore/issues/32545
            await Task.CompletedTask;
            // allTags is a deferred query, so each later Count, Distinct and Select runs over it
            // again rather than reusing one result.
            var allTags = scopedDeploymentTargetStore.WithFullTableCache().Query().SelectMany(t => t.Roles);
            // DefaultIfEmpty makes the average 0 rather than throwing when there are no targets;
            // the value stays a double and is not rounded.
            var averageRolesPerTarget = scopedDeploymentTargetStore.WithFullTableCache().Query().Select(t=>t.Roles.Count).DefaultIfEmpty().Average();
            
            var tagLengths = allTags.Select(t => t.Length).ToList();
            
            var totalTags = allTags.Count();
            var uniqueTags = allTags.Distinct();
            // Distinct applies to whole tags, not characters, so a symbol repeats once per
            // distinct tag containing it: tags "a-b" and "c-d" give "--".
            var nonAlphaNumericCharactersUsed = allTags.Distinct().SelectMany(c => c).Where(c => !char.IsLetterOrDigit(c));
            var containCommas = allTags.Count(t => t.Contains(','));
  
            // Convert.ToInt32 rounds to the nearest integer with ties to even: lengths 3 and 4
            // average 3.5 and give 4, while lengths 2 and 3 average 2.5 and give 2.
            var averageLength = Convert.ToInt32(tagLengths.DefaultIfEmpty().Average());
            // With no tags, DefaultIfEmpty supplies a single 0, so max and min are 0 instead of
            // throwing.
            var maxLength = tagLengths.DefaultIfEmpty().Max();
            var minLength = tagLengths.DefaultIfEmpty().Min();
            var countOfLettersOverATest = tagLengths.Count(t => t > 300); // 300 chars is where things start to fall over due to the max key length of 900 bytes in the database

            return new Dictionary<string, object>
            {
                { "TotalTags", totalTags },
                { "UniqueTags", uniqueTags.Count() },
                { "NonAlphaNumericCharactersUsed", string.Join("", nonAlphaNumericCharactersUsed) },
                { "CommaTags", containCommas },
                { "AverageTagLength", averageLength },
                { "MaxTagLength", maxLength },
                { "MinTagLength", minLength },
                { "TagsOver300Chars", countOfLettersOverATest },
                { "AverageTagsPerTarget", averageRolesPerTarget }
            };
        }
    }
}
