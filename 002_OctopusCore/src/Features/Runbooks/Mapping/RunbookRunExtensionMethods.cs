/*
 * Maps a stored RunbookRun to the RunbookRunResource that API callers receive. It first copies
 * scalar fields and wraps the id lists. It then adds two values that are only set when present.
 * Finally it builds the resource's link collection from space-level, project-level and mixed API
 * routes plus a web route, all resolved with the run's own ids.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Runbooks.Mapping
{
    internal static class RunbookRunExtensionMethods
    {
        public static RunbookRunResource ToRunbookRunResource(this RunbookRun source)
        {
            // The metadata document is the only source of the LastModifiedBy and LastModifiedOn
            // values below.
            var doc = source.GetMetadata();
            // Priority and DebugMode are passed through ToString into string-backed value types,
            // so the resource carries the member names. The id lists are each wrapped in a new
            // ReferenceCollection.
            var run = new RunbookRunResource
            {
                Id = source.Id,
                RunbookSnapshotId = source.RunbookSnapshotId,
                FrozenRunbookProcessId = source.FrozenRunbookProcessId,
                RunbookId = source.RunbookId,
                RunbookName = source.RunbookName,
                EnvironmentId = source.EnvironmentId,
                TenantId = source.TenantId,
                ForcePackageDownload = source.ForcePackageDownload,
                SkipActions = new ReferenceCollection(source.SkipActions),
                SpecificMachineIds = new ReferenceCollection(source.SpecificMachineIds),
                ExcludedMachineIds = new ReferenceCollection(source.ExcludedMachineIds),
                TaskId = source.TaskId.ToServerTaskId(),
                Priority = new PriorityModeValue(source.Priority.ToString()),
                ProjectId = source.ProjectId,
                UseGuidedFailure = source.UseGuidedFailure,
                DebugMode = new CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue.DebugModeValue(source.DebugMode.ToString()),
                Comments = source.Comments,
                Name = source.Name,
                Created = source.Created,
                SpaceId = source.SpaceId,
                DeployedBy = source.DeployedBy,
                DeployedById = source.DeployedById,
                FailureEncountered = source.FailureEncountered,
                DeployedToMachineIds = new ReferenceCollection(source.DeployedToMachineIds),
                ExecutionPlanLogContext = source.ExecutionPlanLogContext,
                LastModifiedBy = doc.LastModifiedBy,
                LastModifiedOn = doc.LastModifiedOn,
                ChangeRequestSettings =  source.ChangeRequestSettings,
                FailTargetDiscovery = source.FailTargetDiscovery
            };

            // The null check leaves the resource's own default in place when the run has no
            // manifest variable set. An empty string still passes this check and is assigned.
            if (source.ManifestVariableSetId != null)
            {
                run.ManifestVariableSetId = source.ManifestVariableSetId;
            }
            
            // The retention period is copied only when the run has one, so a null on the run never
            // overwrites the resource's default.
            if (source.TentacleRetentionPeriod != null)
            {
                run.TentacleRetentionPeriod = source.TentacleRetentionPeriod;
            }


            // The project path comes from ProjectId and is used only for the project-scoped routes
            // below.
            var projectPath = source.ProjectId.ToProjectPath();

            // Two route roots are needed: apiRoute serves space-wide collections such as
            // Environments, Artifacts, Interruptions and Variables, and apiRouteForProject serves
            // RunbookRuns, RunbookSnapshots and RunbookProcesses under the project.
            var apiRoute = Routes.Route.Api.ForSpace(source.SpaceId);
            var apiRouteForProject = Routes.Route.Api.ForSpace(source.SpaceId).ForProject(projectPath);

            // Each Resolve call fills the template's id or regarding placeholder with a value from
            // the run. Project is the one link added as the unresolved project route. Task uses
            // the mixed API root rather than the space root. Web points at the web route for
            // showing runbook runs, not the API.
            run.Links = LinkCollection.Self(UrlTemplate.Resolve(apiRouteForProject.RunbookRuns.Get, new { id = source.Id }, false))
                .Add("RunbookSnapshot", UrlTemplate.Resolve(apiRouteForProject.RunbookSnapshots.Get, new { id = source.RunbookSnapshotId }, false))
                .Add("Environment", UrlTemplate.Resolve(apiRoute.Environments.Get, new { id = source.EnvironmentId }, false))
                .Add("Project", apiRouteForProject.Get)
                .Add("Task", UrlTemplate.Resolve(Route.Api.ForMixed().Tasks.Get, new { id = source.TaskId }, false))
                .Add("Web", UrlTemplate.Resolve(Route.Web.ForSpace(source.SpaceId).RunbookRuns.Show, new { id = source.Id }, false))
                .Add("Artifacts", UrlTemplate.Resolve(apiRoute.Artifacts.Index, new { regarding = source.Id }, false))
                .Add("Interruptions", UrlTemplate.Resolve(apiRoute.Interruptions.Index, new { regarding = source.Id }, false))
                .Add("FrozenRunbookProcess", UrlTemplate.Resolve(apiRouteForProject.RunbookProcesses.Get, new {id = source.FrozenRunbookProcessId}, false));

            // This check is stricter than the one above. A ManifestVariableSetId of "" is copied
            // onto the resource, yet it gets no Variables link; only a non-empty id such as
            // "variableset-1" produces the link.
            if (!string.IsNullOrEmpty(source.ManifestVariableSetId))
            {
                run.Links.Add("Variables", UrlTemplate.Resolve(apiRoute.Variables.Get, new {id = source.ManifestVariableSetId}, false));
            }
            
            return run;
        }
    }
}
