/*
 * Turns stored deployment steps into display models for the step list. CreateFrom tests the step
 * against each known step type in turn and hands it to the matching factory. The package, FTP and
 * Azure factories look up the step's feed in the list they are given. Only the package and script
 * factories fill DestinationSummaries, through SummarizeDestinations. The builder keeps no state,
 * so one instance can serve every step of a project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Areas.Configuration.Models.Feeds;

namespace Octopus.Portal.Models
{
    public class StepModelBuilder
    {
        /// <summary>
        /// Each as-cast yields null on a mismatch, so the first type that fits wins. An unlisted
        /// type ends in NotSupportedException, while a null step reaches step.GetType() and throws
        /// NullReferenceException.
        /// </summary>
        public StepModel CreateFrom(Step step, IList<Feed> feeds, IList<DeploymentEnvironment> environments)
        {
            var packageStep = step as PackageStep;
            if (packageStep != null)
                return CreateFromPackage(packageStep, feeds);

            var manualStep = step as ManualStep;
            if (manualStep != null)
                return CreateFromManual(manualStep);
            
            var scriptStep = step as ScriptStep;
            if (scriptStep != null)
                return CreateFromScript(scriptStep);

            var emailStep = step as EmailStep;
            if (emailStep != null)
                return CreateFromEmail(emailStep);

            var ftpStep = step as FileTransferProtocolStep;
            if(ftpStep != null)
                return CreateFromFtp(ftpStep, feeds);

            var azureStep = step as AzureCloudServicePackageStep;
            if (azureStep != null)
                return CreateFromAzure(azureStep, feeds);

            throw new NotSupportedException(string.Format("The step type: {0} is not supported", step.GetType().Name));
        }

        /// <summary>
        /// The feed is matched by Id. If no feed in the list matches, Feed.Deleted is used instead,
        /// so the model still gets a feed to show.
        /// </summary>
        static StepModel CreateFromPackage(PackageStep packageStep, IEnumerable<Feed> feeds)
        {
            var feed = feeds.FirstOrDefault(f => f.Id == packageStep.FeedId) ?? Feed.Deleted;
            return new PackageStepModel
            {
                Id = packageStep.Id,
                Name = packageStep.Name,
                NuGetPackageId = packageStep.NuGetPackageId,
                NuGetPackageVersion = packageStep.NuGetPackageVersion,
                Feed = new FeedModelBuilder().CreateFrom(feed),
                DestinationSummaries = SummarizeDestinations(packageStep.DestinationRoles),
            };
        }

        /// <summary>
        /// The feed lookup and fallback work as in CreateFromPackage, and FtpHost is added. No
        /// destination summary is set.
        /// </summary>
        StepModel CreateFromFtp(FileTransferProtocolStep ftpStep, IEnumerable<Feed> feeds)
        {
            var feed = feeds.FirstOrDefault(f => f.Id == ftpStep.FeedId) ?? Feed.Deleted;
            return new FtpStepModel
            {
                Id = ftpStep.Id,
                Name = ftpStep.Name,
                NuGetPackageId = ftpStep.NuGetPackageId,
                NuGetPackageVersion = ftpStep.NuGetPackageVersion,
                Feed = new FeedModelBuilder().CreateFrom(feed),
                FtpHost = ftpStep.FtpHost,
            };
        }

        /// <summary>
        /// The feed lookup and fallback work as in CreateFromPackage, and the cloud service name is
        /// added.
        /// </summary>
        StepModel CreateFromAzure(AzureCloudServicePackageStep azureStep, IEnumerable<Feed> feeds)
        {
            var feed = feeds.FirstOrDefault(f => f.Id == azureStep.FeedId) ?? Feed.Deleted;
            return new AzureStepModel()
            {
                Id = azureStep.Id,
                Name = azureStep.Name,
                NuGetPackageId = azureStep.NuGetPackageId,
                NuGetPackageVersion = azureStep.NuGetPackageVersion,
                Feed = new FeedModelBuilder().CreateFrom(feed),
                CloudServiceName = azureStep.CloudServiceName,
            };
        }

        static StepModel CreateFromManual(ManualStep manualStep)
        {
            return new ManualStepModel
            {
                Id = manualStep.Id,
                Name = manualStep.Name,
                Instructions = manualStep.Instructions,
            };
        }

        static StepModel CreateFromScript(ScriptStep scriptStep)
        {
            return new ScriptStepModel
            {
                Id = scriptStep.Id,
                Name = scriptStep.Name,
                Script = scriptStep.Script,
                DestinationSummaries = SummarizeDestinations(scriptStep.DestinationRoles),
            };
        }

        /// <summary>
        /// Only To and Subject are copied for display; Cc, Bcc and Body are not.
        /// </summary>
        static StepModel CreateFromEmail(EmailStep emailStep)
        {
            return new EmailStepModel()
            {
                Id = emailStep.Id,
                Name = emailStep.Name,
                Subject = emailStep.Subject,
                To = emailStep.To,
            };
        }

        /// <summary>
        /// The result always holds one line that joins all roles. For example, roles "web" and "db"
        /// give "To roles: web, db", and no roles give "To roles: ". A null sequence makes
        /// string.Join throw ArgumentNullException.
        /// </summary>
        static string[] SummarizeDestinations(IEnumerable<string> destinationRoles)
        {
            return new[] {"To roles: " + string.Join(", ", destinationRoles)};
        }
    }
}
