/*
 * Builds the view model for a single deployment's details page from a project, release, deployment
 * and task. CreateFrom loads all environments, feeds and groups from the document session. It then
 * fills the deployment, project, release, step, task-log, skipped-step and manual-step parts of
 * the model. The private helpers then read the finished model, so BuildProgressSummary must run
 * last. Each progress stage's state comes from the task's activity log, looked up by tag.
 * Manual-intervention bookmarks, skipped step ids and the task state override or add to that log
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Models;
using Octopus.Portal.ViewModels.Tasks;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Deployments
{
    public class DeploymentDetailsViewModelBuilder
    {
        /// <summary>
        /// Session supplied by the caller; used for the environment, feed and group queries and for
        /// reading the task log attachment.
        /// </summary>
        readonly IDocumentSession session;

        public DeploymentDetailsViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public DeploymentDetailsViewModel CreateFrom(Project project, Release release, Deployment deployment, Task task)
        {
            // Each collection is loaded once and reused for the deployment's environment, every
            // step and every manual-step group lookup.
            var environments = session.Query<DeploymentEnvironment>().FetchAll();
            var feeds = session.Query<Feed>().FetchAll();
            var groups = session.Query<Group>().FetchAll();

            var model = new DeploymentDetailsViewModel();
            // Environments are converted to resources here because DeploymentModelBuilder looks up
            // the deployment's environment among resources, not documents.
            model.Deployment = new DeploymentModelBuilder().CreateFrom(deployment, task, environments.Select(EnvironmentResource.CreateFrom).ToList());
            model.Project = ProjectResource.CreateFrom(project);
            model.Release = ReleaseResource.CreateFrom(project, release);

            // One status entry per release step, in release order; the index of this list later
            // becomes the step number in the progress summary.
            model.Steps = release.Steps.Select(s => new StepStatusModel { Step = new StepModelBuilder().CreateFrom(s, feeds, environments) }).ToList();

            // The task's log is read as a document attachment keyed by the task's
            // LogFileAttachmentKey; GetStatusForTag treats a null output or activity log as
            // Pending.
            model.TaskOutput = new TaskOutputModelBuilder().CreateFrom(session.Advanced.DocumentStore.DatabaseCommands.GetAttachment(task.LogFileAttachmentKey));
            // A null SkipSteps becomes an empty array so that the Any check in GetStatusForTag
            // never runs on null.
            model.SkippedStepIds = deployment.SkipSteps == null ? new string[0] : deployment.SkipSteps.ToArray();
            // Each bookmark is paired with the release's ManualStep of the same id, and bookmarks
            // with no such step are dropped. The Single lookup throws if the authorizing group id
            // matches no group or several; a blank group id shows as "(Everyone)".
            model.ManualSteps = deployment.Bookmarks
                .Select(bookmark => new
                {
                    step = release.Steps.OfType<ManualStep>().FirstOrDefault(s => s.Id == bookmark.StepId),
                    bookmark
                })
                .Where(a => a.step != null)
                .Select(a => new ManualStepBookmarkModel
                {
                    Instructions = a.step.Instructions,
                    Name = a.step.Name,
                    Notes = a.bookmark.Notes,
                    Proceeded = a.bookmark.Result == ManualStepBookmarkResult.Proceeded,
                    Failed = a.bookmark.Result == ManualStepBookmarkResult.Failed,
                    StepId = a.bookmark.StepId,
                    GroupName = string.IsNullOrWhiteSpace(a.step.AuthorizingGroupId) ? "(Everyone)" : groups.Single(g => g.Id == a.step.AuthorizingGroupId).Name,
                    PostTo = deployment.Id + "/proceed",
                    UserId = a.bookmark.UserId,
                    UserDisplayName = a.bookmark.UserDisplayName,
                }).ToArray();

            // Only a task waiting for manual intervention has a current step: the last bookmark
            // not yet proceeded. Failed bookmarks also count as not proceeded.
            model.CurrentManualStep = task.State == TaskState.WaitingForManualIntervention
                ? model.ManualSteps.LastOrDefault(m => !m.Proceeded)
                : null;

            // CanProceed is only set here, so it stays at its default whenever there is no current
            // manual step.
            if (model.CurrentManualStep != null)
            {
                // First cannot miss, because CurrentManualStep came from ManualSteps, which only
                // holds bookmarks whose step was matched to a ManualStep.
                var groupId = release.Steps.OfType<ManualStep>().First(m => m.Id == model.CurrentManualStep.StepId).AuthorizingGroupId;
                // A step with no authorizing group lets anyone proceed; otherwise the current
                // principal must be in the role named by the group id.
                model.CanProceed = string.IsNullOrWhiteSpace(groupId) || OctopusPrincipal.Current.IsInRole(groupId);
            }

            model.ProgressSummary = BuildProgressSummary(model);
            return model;
        }

        /// <summary>
        /// Stages are shown in this order: start or queued, package download, package upload, one
        /// stage per step, then an ending stage for some task states.
        /// </summary>
        IList<DeploymentProgressStage> BuildProgressSummary(DeploymentDetailsViewModel model)
        {
            var stages = new List<DeploymentProgressStage>();
            // Only a queued task with no bookmarks counts as still queued and shows as Running;
            // any other state shows "Deployment started" as Success.
            stages.Add(model.Deployment.Task.State == TaskState.Queued && !model.Deployment.HasBookmarks
                ? new DeploymentProgressStage("Deployment queued", DeploymentProgressState.Running)
                : new DeploymentProgressStage("Deployment started", DeploymentProgressState.Success));

            stages.Add(new DeploymentProgressStage("Download packages from NuGet", GetStatusForTag(model, ActivityTags.DownloadNuGetPackages())));
            stages.Add(new DeploymentProgressStage("Upload packages to target machines", GetStatusForTag(model, ActivityTags.UploadNuGetPackages())));

            // Steps are numbered from one, so index 0 of "Deploy web" gives "Step 1: Deploy web";
            // Details is filled only for approved or failed manual steps.
            stages.AddRange(model.Steps.Select((step, i) => new DeploymentProgressStage($"Step {i+1:n0}: {step.Step.Name}", GetStatusForStep(model, step))
            {
                Details = GetDetails(step, model)
            }));

            // Success, Canceled and Failed add one closing stage each; any other task state adds
            // none, so the list ends with the last step.
            switch (model.Deployment.Task.State)
            {
                case TaskState.Success:
                    // Uses the server's local date; when isAprilFirst holds, the completion stage
                    // shows "Profit!" instead of "Deployment complete".
                    var isAprilFirst = DateTime.Today.Day == 1 && DateTime.Today.Month == 4;
                    stages.Add(new DeploymentProgressStage(isAprilFirst ? "Profit!" : "Deployment complete", DeploymentProgressState.Success));
                    break;
                case TaskState.Canceled:
                    // A canceled task that a processor has picked up but not finished is still
                    // stopping, so it shows CancelPending rather than Canceled.
                    stages.Add(!model.Deployment.Task.CompletedTime.HasValue && model.Deployment.Task.HasBeenPickedUpByProcessor
                        ? new DeploymentProgressStage("Deployment has been canceled, cancelation pending...", DeploymentProgressState.CancelPending)
                        : new DeploymentProgressStage("Deployment was canceled.", DeploymentProgressState.Canceled));
                    break;
                case TaskState.Failed:
                    stages.Add(new DeploymentProgressStage("Deployment failed. See the log for details.", DeploymentProgressState.Failed));
                    break;
            }

            return stages;
        }

        /// <summary>
        /// Starts from the step's activity-log state and changes it only when that state is Success
        /// and the step has a manual bookmark.
        /// </summary>
        DeploymentProgressState GetStatusForStep(DeploymentDetailsViewModel model, StepStatusModel step)
        {
            var status = GetStatusForTag(model, ActivityTags.Step(step.Step.Id));
            if (status == DeploymentProgressState.Success)
            {
                // Steps can take the user to manual interventions
                var manual = model.ManualSteps.FirstOrDefault(m => m.StepId == step.Step.Id);
                if (manual == null)
                    return status;

                if (manual.Proceeded)
                    return DeploymentProgressState.Success;

                if (manual.Failed)
                    return DeploymentProgressState.Failed;

                // A bookmark that is neither proceeded nor failed means the step is still waiting
                // for someone, so it shows as Paused.
                return DeploymentProgressState.Paused;
            }
            return status;
        }

        /// <summary>
        /// Returns text only for manual steps that were approved or failed. For example, user "Ann"
        /// with notes "ok" gives "Approved by Ann: ok", and with blank notes gives "Approved by
        /// Ann.".
        /// </summary>
        static string GetDetails(StepStatusModel step, DeploymentDetailsViewModel model)
        {
            var manualStep = model.ManualSteps.FirstOrDefault(f => f.StepId == step.Step.Id);
            if (manualStep == null) return null;
            if (manualStep.Proceeded) return "Approved by " + manualStep.UserDisplayName + (!string.IsNullOrWhiteSpace(manualStep.Notes) ? ": " + manualStep.Notes : ".");
            if (manualStep.Failed) return "Failed by " + manualStep.UserDisplayName + (!string.IsNullOrWhiteSpace(manualStep.Notes) ? ": " + manualStep.Notes : ".");
            return null;
        }

        /// <summary>
        /// Skipped steps win over the log. A missing log and an unlisted or unmatched activity
        /// status both fall back to Pending.
        /// </summary>
        DeploymentProgressState GetStatusForTag(DeploymentDetailsViewModel model, string tag)
        {
            // Skipped ids are compared after turning them into step tags, so this only matches
            // tags built with ActivityTags.Step.
            if (model.SkippedStepIds.Any(s => ActivityTags.Step(s) == tag))
                return DeploymentProgressState.Skipped;

            if (model.TaskOutput == null || model.TaskOutput.ActivityLog == null)
                return DeploymentProgressState.Pending;

            var status = model.TaskOutput.ActivityLog.GetStatusForTag(tag);
            if (status.HasValue)
            {
                switch (status.Value)
                {
                    case Octopus.Shared.Activities.ActivityStatus.Created: return DeploymentProgressState.Pending;
                    case Octopus.Shared.Activities.ActivityStatus.Running: return DeploymentProgressState.Running;
                    case Octopus.Shared.Activities.ActivityStatus.Success: return DeploymentProgressState.Success;
                    case Octopus.Shared.Activities.ActivityStatus.Failed: return DeploymentProgressState.Failed;
                }
            }

            return DeploymentProgressState.Pending;
        }
    }
}
