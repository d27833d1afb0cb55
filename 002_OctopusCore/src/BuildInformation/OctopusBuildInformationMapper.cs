/*
 * Turns stored build information into an API resource. When commits are present and work items are
 * requested, every work item link mapper parses the build information. Successful results are
 * flattened into a sorted, distinct list of work item links. Failures, other than those from
 * disabled extensions, are logged and surfaced as an incomplete-data warning. Commit links come
 * from the first enabled commit link mapper that matches the build's VCS type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Packages;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.Data;
using CalvaDor.Extensibility.Extensions.WorkItems;
using CalvaDor.Extensibility.Results;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.IssueTrackers;
using Serilog;

namespace Octopus.Core.BuildInformation
{
    public class OctopusBuildInformationMapper : IOctopusBuildInformationMapper
    {
        private readonly ILogger logger;
        private readonly IEnumerable<IWorkItemLinkMapper> workItemLinkMappers;
        private readonly IEnumerable<ICommitLinkMapper> commitLinkMappers;

        public OctopusBuildInformationMapper(ILogger logger, IEnumerable<IWorkItemLinkMapper> workItemLinkMappers, IEnumerable<ICommitLinkMapper> commitLinkMappers)
        {
            this.logger = logger;
            this.workItemLinkMappers = workItemLinkMappers;
            this.commitLinkMappers = commitLinkMappers;
        }

        /// <summary>
        /// Throws on a null model, then unpacks its fields into the private overload, so the
        /// mapping itself works on plain values.
        /// </summary>
        public OctopusPackageVersionBuildInformationMappedResource Map(BuildInformationPersistenceModel buildInformation, bool includeWorkItems)
        {
            if (buildInformation is null) throw new ArgumentNullException(nameof(buildInformation));

            return Map(
                buildInformation.SpaceId,
                buildInformation.Id,
                buildInformation.PackageId,
                buildInformation.Version,
                buildInformation.OctopusBuildInformation,
                buildInformation.CreatedDate,
                includeWorkItems);
        }

        OctopusPackageVersionBuildInformationMappedResource Map(
            CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            string id,
            string packageId,
            Octopus.Versioning.IVersion version,
            OctopusBuildInformation buildInformation,
            DateTimeOffset? created,
            bool includeWorkItems)
        {
            // Both defaults stand when work items are skipped, giving no warning and an empty,
            // never null, work item array.
            string incompleteData = null;
            var workItems = Array.Empty<WorkItemLink>();

            // Work item mapping runs only when the caller asks for it and commits exist. Each
            // mapper runs once and is paired with its comment parser name for logging.
            if (buildInformation.Commits != null && includeWorkItems)
            {
                var workItemsResults = workItemLinkMappers
                    .Select(mapper => new { Name = mapper.CommentParser, Result = mapper.Map(buildInformation) })
                    .ToList();

                // A result that is neither a success nor a failure lands in neither list and is
                // dropped without logging.
                var successResults = workItemsResults.Where(item => item.Result is ISuccessResult).ToArray();
                // Failures from disabled extensions are filtered out here, so they are neither
                // logged nor placed in the warning.
                var failureResults = workItemsResults
                    .Where(item => item.Result is IFailureResult)
                    .ToArray()
                    .Where(r => r.Result is not IFailureResultFromDisabledExtension)
                    .ToArray();

                // Each failure is logged, but the warning is reassigned on every pass, so it ends
                // up holding the last failure's error string followed by a newline.
                if (failureResults.Length != 0)
                {
                    foreach (var failure in failureResults)
                    {
                        logger.Error("Unable to retrieve some of the work item data. {ParserName}: {ErrorString}", failure.Name, ((IFailureResult)failure.Result).ErrorString);
                        incompleteData = ((IFailureResult)failure.Result).ErrorString + Environment.NewLine;
                    }
                }

                // Success values are cast to parsed work item arrays and flattened. Sorting before
                // Distinct keeps the output ordered, because Distinct yields first occurrences in
                // input order, so a link reported by two mappers appears once.
                if (successResults.Length != 0)
                    workItems = successResults
                        .SelectMany(pc => ((ISuccessResult<ParsedWorkItem[]>)pc.Result).Value) // flatten successful results
                        .ToArray()
                        .Select(pwi => pwi.WorkItemLink)
                        .OrderBy(wir => wir)
                        .Distinct()
                        .ToArray();
            }

            // The commit URL and each commit's link use the first enabled mapper whose VCS type
            // matches, and are null when none matches. The issue tracker name is the source of the
            // first sorted work item, or null when there are none. Null commits map to an empty
            // array, and the self link points at this record's space-scoped route.
            var result = new OctopusPackageVersionBuildInformationMappedResource
            {
                Id = id,
                PackageId = packageId,
                Version = version.ToString(),
                BuildEnvironment = buildInformation.BuildEnvironment,
                BuildNumber = buildInformation.BuildNumber,
                BuildUrl = buildInformation.BuildUrl,
                Branch = buildInformation.Branch,
                VcsType = buildInformation.VcsType,
                VcsRoot = buildInformation.VcsRoot,
                VcsCommitNumber = buildInformation.VcsCommitNumber,
                VcsCommitUrl = commitLinkMappers.FirstOrDefault(m => m.VcsType == buildInformation.VcsType && m.IsEnabled)?.Map(buildInformation, buildInformation.VcsCommitNumber),
                IssueTrackerName = workItems
                    .Select(wi => wi.Source)
                    .Distinct()
                    .FirstOrDefault(),
                WorkItems = workItems,
                Commits = CreateExtensibleCommits(commitLinkMappers.FirstOrDefault(m => m.VcsType == buildInformation.VcsType && m.IsEnabled), buildInformation.Commits ?? []).ToArray(),
                IncompleteDataWarning = incompleteData,
                Created = created,
                Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSpace(spaceId).BuildInformation.Get,
                    new {packageVersionBuildInformationId = id},
                    false))
            };
            return result;

            // A local function, so links can be built from the enclosing build information. Its
            // lazy Select is materialised by the ToArray at the call site, and a null mapper gives
            // null link URLs.
            IEnumerable<CommitDetails> CreateExtensibleCommits(ICommitLinkMapper? commitLinkMapper, IEnumerable<Commit> commits)
                => commits.Select(c => new CommitDetails
                {
                    Id = c.Id,
                    LinkUrl = commitLinkMapper?.Map(buildInformation, c.Id),
                    Comment = c.Comment
                });
        }
    }
}
