/*
 * Tests a version string against a version range and a pre-release tag pattern, reading the
 * arguments from a JSON body on POST or from query parameters for other methods. Execute gathers
 * the arguments, and CanParse picks a version format from an explicit feed type, a stored feed, or
 * the feed of a package action in a project's deployment process. TestVersionRange and
 * TestPreReleaseTag then fill one shared response whose error list accumulates. The response is
 * returned as JSON even when errors were recorded.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Ranges;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Variables;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;
using Octopus.Versioning;
using ArgumentException = System.ArgumentException;

namespace CalvaDor.Web.Api.Actions
{
    public class VersionRuleTestAction : CustomActionResponder<VersionRuleTestAction>
    {
        private readonly IOctopusRelationalStore store;
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;
        /// <summary>
        /// Static, so one strategy instance is shared by every action instance.
        /// </summary>
        private static readonly IVersionRuleSpecification VersionRuleSpecificationStrategy = new VersionRuleSpecificationStrategy();

        public VersionRuleTestAction(
            IOctopusRelationalStore store,
            ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.store = store;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        protected override Permission ActionLevelPermission => Permission.Unauthenticated;
        
        protected override Response Execute()
        {
            // The action-level permission is Unauthenticated, so this ProcessView check over
            // wildcard scopes is the gate, and it runs before any argument is read.
            singlePartitionPrincipal.VerifyAuthorizedFor(Permission.ProcessView, "environments-*", "projectgroups-*", "projects-*", "tenants-*");

            var response = new VersionRuleTestResponse();
            string versionArg;
            string versionRangeArg;
            string preReleaseTagArg;
            string feedId;
            string projectId;
            JArray actions;
            FeedType? feedType = null;
            if (Request.Method == HttpMethod.Post.Method)
            {
                var requestBody = GetDynamicBody(Request);
                // Only a POST with no body ends early; every other path reaches the JSON response.
                if (requestBody == null)
                    return ErrorResponse.BadRequest("No request body was supplied");

                versionArg = requestBody.version;
                versionRangeArg = requestBody.versionRange;
                preReleaseTagArg = requestBody.preReleaseTag;
                feedId = requestBody.feedId;
                actions = requestBody.actions;
                projectId = requestBody.projectId;
                feedType = requestBody.feedType;
            }
            else
            {
                versionArg = Request.Query.version.HasValue ? Request.Query.version.Value : null;
                versionRangeArg = Request.Query.versionRange.HasValue ? Request.Query.versionRange.Value : null;
                preReleaseTagArg = Request.Query.preReleaseTag.HasValue ? Request.Query.preReleaseTag.Value : null;
                // On GET the feed id is read from the feedId query parameter.
                feedId = Request.Query.feedId.HasValue ? Request.Query.feedId.Value : null;
                // The comma-separated value becomes a JArray of strings, for example
                // "Deploy,Other" gives ["Deploy","Other"]; only the first entry is used, as a step
                // name, when finding the feed.
                actions = Request.Query.actions.HasValue ? new JArray(Request.Query.actions.Value.Split(',')) : null;
                projectId = Request.Query.projectId.HasValue ? Request.Query.projectId.Value : null;
                feedType = Request.Query.feedType.HasValue ? Request.Query.feedType.Value : null;
            }

            IVersion version;
            // When a feed lookup finds nothing, CanParse returns true with version left null, so
            // no error is added here and both tests below treat the version as absent.
            if(!CanParse(versionArg, feedId, projectId, actions, feedType, out version))
                response.Errors.Add("Invalid Version Number");
       
            // Both tests run even after a parse failure, because each checks for a null version
            // itself.
            TestVersionRange(version, versionRangeArg, response);
            TestPreReleaseTag(version, preReleaseTagArg, response);
            
            return Response.AsOctopusJson(response);
        }
        
        /// <summary>
        /// The sources are tried in order: an explicit feed type wins, then a feed id, then a
        /// project id with actions, and otherwise the semantic format is used.
        /// </summary>
        bool CanParse(string versionArg, string feedId, string projectId, JArray actions, FeedType? feedType, out IVersion version)
        {
            version = null;

            if (feedType.HasValue)
                return VersionFactory.TryCreateVersion(versionArg, out version, feedType.Value.DefaultVersionFormat());

            // With no feed id, and without a non-empty actions list together with a project id,
            // the version is parsed as a semantic version.
            if (feedId.IsNullOrEmpty() && (actions == null || !actions.HasValues || projectId.IsNullOrEmpty()))
                return VersionFactory.TryCreateSemanticVersion(versionArg, out version);

            if (!feedId.IsNullOrEmpty())
            {
                var feed = GetFeedFromID(feedId);
                // The feed's type supplies the default version format.
                return feed == null || VersionFactory.TryCreateVersion(versionArg, out version, feed.FeedType.DefaultVersionFormat());
            }

            if (actions != null && actions.HasValues && !projectId.IsNullOrEmpty())
            {
                var feed = GetFeedFromProjectID(projectId, actions);
                return feed == null || VersionFactory.TryCreateVersion(versionArg, out version, feed.FeedType.DefaultVersionFormat());
            }

            return false;
        }
        
        /// <summary>
        /// Nothing is set when version is null. An ArgumentException from the strategy is reported
        /// as an invalid range rather than propagating.
        /// </summary>
        void TestVersionRange(IVersion version, dynamic versionRangeArg, VersionRuleTestResponse response)
        {
            if (version != null)
            {
                try
                {
                    response.SatisfiesVersionRange = VersionRuleSpecificationStrategy.SatisfiesVersionRange(version, versionRangeArg);
                }
                catch (System.ArgumentException ex)
                {
                    response.Errors.Add("Invalid Version Range");
                }      
            }
        }

        void TestPreReleaseTag(IVersion version, dynamic preReleaseTagArg, VersionRuleTestResponse response)
        {
            // An empty or whitespace pattern counts as satisfied for any parsed version and as
            // false when there is no version.
            if (string.IsNullOrWhiteSpace(preReleaseTagArg))
                response.SatisfiesPreReleaseTag = version != null;
            else
                try
                {
                    // The regex is built before the version check, so a bad pattern is reported
                    // even without a version. The one-second timeout bounds matching, and a
                    // timeout is reported as the same error.
                    var preReleaseTagRegex = new Regex(preReleaseTagArg, RegexOptions.None, TimeSpan.FromSeconds(1));
                    if (version != null)
                        response.SatisfiesPreReleaseTag = VersionRuleSpecificationStrategy.SatisfiesPreReleaseTag(version, preReleaseTagRegex);
                }
                catch (ArgumentException exception)
                {
                    response.Errors.Add("Invalid Pre-Release Tag");
                }
                catch (RegexMatchTimeoutException exception)
                {
                    response.Errors.Add("Invalid Pre-Release Tag");
                }
        }
        
        
        
        Feed GetFeedFromID(string feedId)
        {
            // Returns null for an empty id without opening a transaction.
            if (feedId.IsNullOrEmpty())
                return null;

            using (var transaction =
                store.BeginTransaction(RetriableOperation.Read, GetType().Name))
            {
                return transaction.Load<Feed>(feedId);
            }
        }

        Feed GetFeedFromProjectID(string projectId, JArray actions)
        {
            if (projectId.IsNullOrEmpty() || actions == null || !actions.HasValues)
                return null;
            
            using (var transaction =
                store.BeginTransaction(RetriableOperation.Read, GetType().Name))
            {
                // The deployment process is loaded using the project id itself as the key.
                var deploymentProcess = transaction.Load<DeploymentProcess>(projectId);
                // FirstOrDefault enumerates inside the using block, so each feed load runs before
                // the transaction is disposed. The result is null when the process is missing or
                // no package action in the matching step has a feed.
                return deploymentProcess
                    ?.Steps.Where(step => step.Name == actions.First.Value<string>())
                    .SelectMany(step => step.Actions)
                    .Where(action => action.IsPackageAction())
                    .Select(action => action.Properties[SpecialVariables.Action.Package.FeedId].Value)
                    .Select(feedId => transaction.Load<Feed>(feedId))
                    .FirstOrDefault();
            }
        }
    }
}
