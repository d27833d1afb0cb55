/*
 * Assembles the deployment details page. The builder loads environments, feeds and the task's log
 * attachment from the session, then maps the project, release, deployment and steps into display
 * models. BuildProgressSummary then reads the finished model and turns the task state and per-tag
 * activity statuses into an ordered list of stages. For each stage, GetStatusForTag checks first
 * the skipped step ids, then the log.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Models.Projects;
using Octopus.Portal.Models.Releases;
using Octopus.Portal.Models.Steps;
using Octopus.Portal.Models.Tasks;
using Octopus.Shared.Activities;
using Raven.Client;

namespace Octopus.Portal.Models.Deployments
{
    public class DeploymentDetailsViewModel
    {
        public ProjectModel Project { get; set; }
        public ReleaseModel Release { get; set; }
        public DeploymentModel Deployment { get; set; }
        public TaskOutputModel TaskOutput { get; set; }
        public IList<StepStatusModel> Steps { get; set; }
        public IList<DeploymentProgressStage> ProgressSummary { get; set; }
        public string[] SkippedStepIds { get; set; }
    }

    public class DeploymentDetailsViewModelBuilder
    {
        readonly IDocumentSession session;

        public DeploymentDetailsViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public DeploymentDetailsViewModel CreateFrom(Project project, Release release, Deployment deployment, Task task)
        {
            // This list is not sorted. It is used only to resolve the deployment's environment and
            // the step destinations.
            var environments = session.Query<DeploymentEnvironment>().ToList();
            var feeds = session.Query<Feed>().ToList();
            // task must be non-null here because its log attachment key is dereferenced. A
            // deployment with no SkipSteps gets an empty array, so the skip lookup never meets
            // null.
            var model = new DeploymentDetailsViewModel
            {
                Deployment = new DeploymentModelBuilder().CreateFrom(deployment, task, environments),
                Project = new ProjectModelBuilder().CreateFrom(project),
                Release = new ReleaseModelBuilder().CreateFrom(release),
                Steps = release.Steps.Select(s => new StepStatusModel { Step = new StepModelBuilder().CreateFrom(s, feeds, environments) }).ToList(),
                TaskOutput = new TaskOutputModelBuilder().CreateFrom(session.Advanced.DatabaseCommands.GetAttachment(task.LogFileAttachmentKey)),
                SkippedStepIds = deployment.SkipSteps == null ? new string[0] : deployment.SkipSteps.ToArray(),
            };
            // This runs after the initializer because the summary reads Deployment.Task, Steps,
            // SkippedStepIds and TaskOutput from the built model.
            model.ProgressSummary = BuildProgressSummary(model);
            return model;
        }

        /// <summary>
        /// The order is: a start stage, package download, package upload, one install stage per
        /// release step in release order, and an optional final stage. With steps A, B and C, B
        /// skipped and a successful task, the result has 7 stages and Install B is Skipped.
        /// </summary>
        IList<DeploymentProgressStage> BuildProgressSummary(DeploymentDetailsViewModel model)
        {
            var result = new List<DeploymentProgressStage>();

            // Any state other than Queued counts as started, so the first stage is Success even
            // while the task runs or after it fails.
            result.Add(model.Deployment.Task.State == TaskState.Queued
                ? new DeploymentProgressStage("Deployment queued", DeploymentProgressState.Running)
                : new DeploymentProgressStage("Deployment started", DeploymentProgressState.Success));

            result.Add(new DeploymentProgressStage("Download packages from NuGet", GetStatusForTag(model, ActivityTags.DownloadNuGetPackages())));
            result.Add(new DeploymentProgressStage("Upload packages to target machines", GetStatusForTag(model, ActivityTags.UploadNuGetPackages())));

            result.AddRange(model.Steps.Select(step => new DeploymentProgressStage("Install: " + step.Step.Description, GetStatusForTag(model, ActivityTags.Step(step.Step.Id)))));

            // Only Success, Failed and TimedOut add a closing stage. Any other state leaves the
            // list ending at the last install stage.
            switch (model.Deployment.Task.State)
            {
                case TaskState.Success:
                    // The wording depends on DateTime.Today, so the label changes with the
                    // server's local date.
                    var completeMessage = System.DateTime.Today.Day == 1 && System.DateTime.Today.Month == 4 ? "Profit!" : "Deployment complete";
                    result.Add(new DeploymentProgressStage(completeMessage, DeploymentProgressState.Success));
                    break;
                case TaskState.Failed:
                case TaskState.TimedOut:
                    result.Add(new DeploymentProgressStage("Deployment failed. See the log for details.", DeploymentProgressState.Failed));
                    break;
            }

            return result;
        }

        /// <summary>
        /// Precedence runs as follows. A skipped step wins over the log. A missing log or activity
        /// log gives Pending, and so does a null status or a status outside the four mapped values.
        /// </summary>
        DeploymentProgressState GetStatusForTag(DeploymentDetailsViewModel model, string tag)
        {
            // Each skipped id is turned into a step tag and compared with the requested tag as a
            // string.
            var skipped = model.SkippedStepIds.Any(s => ActivityTags.Step(s) == tag);
            if (skipped)
                return DeploymentProgressState.Skipped;

            if (model.TaskOutput == null || model.TaskOutput.ActivityLog == null)
                return DeploymentProgressState.Pending;

            var status = model.TaskOutput.ActivityLog.GetStatusForTag(tag);
            if (status != null)
            {
                switch (status.Value)
                {
                    case ActivityStatus.Pending:
                        return DeploymentProgressState.Pending;
                    case ActivityStatus.Running:
                        return DeploymentProgressState.Running;
                    case ActivityStatus.Succeeded:
                        return DeploymentProgressState.Success;
                    case ActivityStatus.Failed:
                        return DeploymentProgressState.Failed;
                }
            }
            return DeploymentProgressState.Pending;
        }
    }
}
