/*
 * Checks a candidate version against a channel's version range and pre-release tag pattern. Parse
 * first picks the version format from an explicit feed type, a feed id, or the feed of a package
 * action on a named deployment step, falling back to a semantic version when none of these is
 * given. The range and tag tests then run on the parsed version. Errors from every stage collect
 * into one list, and a test that could not be evaluated is reported as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Ranges;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Octopus.Variables.Special;
using Octopus.Versioning;

namespace Octopus.Core.Features.Projects.Channels
{
    public class TestChannelVersionRulesRequestV1Handler : IHandleRequest<TestChannelVersionRulesRequestV1, TestChannelVersionRulesResponseV1>
    {
        /// <summary>
        /// Static, so one strategy instance is shared by every handler.
        /// </summary>
        static readonly VersionRuleSpecificationStrategy VersionRuleSpecificationStrategy = new VersionRuleSpecificationStrategy();
        private readonly IReadOnlyDocumentStore<Feed, string> feedStore;
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;

        public TestChannelVersionRulesRequestV1Handler(
            IReadOnlyDocumentStore<Feed, string> feedStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore)
        {
            this.feedStore = feedStore;
            this.deploymentProcessStore = deploymentProcessStore;
        }

        public async Task<TestChannelVersionRulesResponseV1> Handle(TestChannelVersionRulesRequestV1 request, CancellationToken cancellationToken)
        {
            var resultErrors = new List<string>();

            var (version, errors) = await Parse(request, cancellationToken);

            if (errors != null && errors.Any()) resultErrors.AddRange(errors);
            // Added whenever parsing yields no version, even if Parse already returned lookup
            // errors explaining why.
            if (version == null) resultErrors.Add("Invalid Version Number");

            var (IsInRange, errorsVersionRange) = TestVersionRange(version, request.VersionRange);
            if (!string.IsNullOrWhiteSpace(errorsVersionRange)) resultErrors.Add(errorsVersionRange);

            var (IsPreTagValid, errorsPreReleaseTag) = TestPreReleaseTag(version, request.PreReleaseTagPattern);
            if (!string.IsNullOrWhiteSpace(errorsPreReleaseTag)) resultErrors.Add(errorsPreReleaseTag);

            // Null results, meaning the test was skipped or failed, are reported as false.
            return new TestChannelVersionRulesResponseV1(resultErrors, IsInRange ?? false, IsPreTagValid ?? false);
        }

        /// <summary>
        /// Order of precedence: FeedType, then the semantic fallback, then FeedId, then step
        /// lookup. Lookup errors are only returned when no version could be attempted. For example,
        /// an unknown FeedId with a valid step and process records "Unable to find feed", but a
        /// feed found through the step returns null errors and discards that message.
        /// </summary>
        async Task<(IVersion version, string[] versionErrors)> Parse(TestChannelVersionRulesRequestV1 request, CancellationToken cancellationToken)
        {
            var errs = new List<string>();
            if (request.FeedType != null)
            {
                return (VersionFactory.TryCreateVersion(request.Version, request.FeedType.Value.DefaultVersionFormat()),
                        null);
            }

            // Reached only when FeedType is null. It applies when no feed id is given and the step
            // name or process id is missing, so no feed can be found.
            if (request.FeedId == null && (request.StepName.IsNullOrEmpty() || request.DeploymentProcessId == null))
            {
                return (VersionFactory.TryCreateSemanticVersion(request.Version, false), null);
            }

            if (request.FeedId != null)
            {
                var feed = feedStore.Find(request.FeedId);
                if (feed != null)
                {
                    return (VersionFactory.TryCreateVersion(request.Version, feed.FeedType.DefaultVersionFormat()),
                            null);
                }

                errs.Add($"Unable to find feed `{request.FeedId}`");
            }

            // Reached with FeedId null only when both step name and process id are present, or
            // after an unknown FeedId.
            if (!request.StepName.IsNullOrEmpty() && request.DeploymentProcessId != null)
            {
                var feed = await LookupFeedByDeploymentProcess(request, cancellationToken);

                if (feed != null)
                {
                    return (VersionFactory.TryCreateVersion(request.Version, feed.FeedType.DefaultVersionFormat()), null);
                }

                errs.Add($"Unable to find Step `{request.StepName}` on Deployment Process `{request.DeploymentProcessId}`");
            }

            // Version stays null here, so Handle also adds "Invalid Version Number" alongside
            // these errors.
            return (null, errs.ToArray());
        }

        /// <summary>
        /// Takes the first package action among the actions of resolved steps whose name equals
        /// StepName and reads its feed id property. A missing process or no matching action gives a
        /// null feed.
        /// </summary>
        async Task<Feed> LookupFeedByDeploymentProcess(TestChannelVersionRulesRequestV1 request, CancellationToken cancellationToken)
        {
            var deploymentProcessId =  request.DeploymentProcessId is not null ?new DeploymentProcessDatabaseId(request.DeploymentProcessId.Value) : null;
            var deploymentProcess = await deploymentProcessStore.GetOrNullAsync(deploymentProcessId, cancellationToken);

            var feedId = deploymentProcess
                    ?.GetResolvedSteps()
                    .Where(step => step.Name == request.StepName)
                    .SelectMany(step => step.Actions)
                    .Where(action => action.IsPackageAction())
                    .Select(action => action.Properties[SpecialVariables.Action.Package.FeedId].Value)
                    .FirstOrDefault();

                var returnValue =  feedId is not null? await feedStore.GetOrNullAsync(feedId, cancellationToken): null;
                return returnValue;
        }

        (bool? isInRange, string versionRangeErrors) TestVersionRange(IVersion version, string versionRange)
        {
            // Without a version there is nothing to test, so both parts come back null and no
            // extra error is added.
            if (version != null)
            {
                try
                {
                    return (VersionRuleSpecificationStrategy.SatisfiesVersionRange(version, versionRange),
                            null);
                }
                catch (ArgumentException)
                {
                    // An ArgumentException from the strategy is turned into a range error instead
                    // of failing the request.
                    return (null, "Invalid Version Range");
                }
            }

            return (null, null);
        }

        (bool? isPreReleaseTagValid, string preReleaseTagErrors) TestPreReleaseTag(IVersion version, string preReleaseTag)
        {
            // A blank pattern imposes no rule, so the tag is valid exactly when a version was
            // parsed (true or false, never null).
            if (string.IsNullOrWhiteSpace(preReleaseTag))
            {
                return (version != null, null);
            }

            try
            {
                // The pattern is compiled before the version check, so an invalid regex is
                // reported as "Invalid Pre-Release Tag" even when no version was parsed.
                var preReleaseRegex = new Regex(preReleaseTag);

                if (version != null)
                    return (VersionRuleSpecificationStrategy.SatisfiesPreReleaseTag(version,
                             preReleaseRegex),
                            null);
            }
            catch (ArgumentException)
            {
                return (null, "Invalid Pre-Release Tag");
            }

            // Reached when the pattern compiles but there is no version to test.
            return (null, null);
        }
    }
}
