/*
 * Copies deployment records from a source Raven store into a destination store, pairing each one
 * with its server task. Task ids referenced by the deployments are gathered and loaded in one
 * batch from a source session, and each loaded task picks up its output-log attachment if one
 * exists. A second pass, in one destination session, skips deployments whose project is not
 * relevant or has no known project group. For every other deployment it stores a new Deployment
 * and a ServerTask that point at each other, maps the task log, and saves everything together at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Model;
using Octopus.Platform.Model.BuiltInTasks;
using Raven.Client;
using Raven.Json.Linq;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        void ImportDeployments(List<Document> deployments)
        {
            // Holds every non-blank task id, duplicates included, so the batch load below only
            // asks for real ids.
            var missingTasks = new List<string>();
            foreach (var deployment in deployments)
            {
                string taskId = deployment.BodyDynamic.TaskId;

                if (!string.IsNullOrWhiteSpace(taskId))
                {
                    missingTasks.Add(taskId);
                }
            }

            IDictionary<string, Document> storedTasksById;

            using (var sourceSession = sourceStore.SafeOpenSession())
            {
                // Entries can come back null, which the Where below drops.
                var storedTasks = sourceSession.Load<RavenJObject>(missingTasks);

                // The dictionary is keyed by source id, ignoring case, so a deployment's TaskId
                // still matches when its casing differs.
                storedTasksById = storedTasks.Where(t => t != null).Distinct().Select(t => AsDocument(t, sourceSession)).Select(t =>
                {
                    // For a source id of "ServerTasks-5", this gives
                    // "attachments/ServerTasks-5/output-log".
                    var v3Id = string.Format("attachments/{0}/output-log", t.Reference.SourceId);

                    var attachment = sourceSession.Advanced.DocumentStore.DatabaseCommands.GetAttachment(v3Id);

                    if (attachment != null)
                    {
                        t.Attachment = attachment;
                    }

                    return t;
                }).ToDictionary(t => t.Reference.SourceId, t => t,
                    StringComparer.OrdinalIgnoreCase);
            }

            using (var destinationSession = destinationStore.SafeOpenSession())
            {
                foreach (Document deployment in deployments)
                {
                    dynamic sourceDeployment = deployment.BodyDynamic;
                    // The project id is mapped to its destination id before the relevance check.
                    if (!IsProjectRelevant(Map(sourceDeployment.ProjectId)))
                    {
                        log.Verbose("Ignoring deployment for project: " + sourceDeployment.ProjectId);
                        continue;
                    }

                    var taskId = sourceDeployment.TaskId;
                    Document task = null;
                    // With no TaskId, or one that did not load, the deployment document itself
                    // stands in as the task. Its own attachment is read through sourceStore,
                    // because the source session is already closed.
                    if (taskId == null || !storedTasksById.TryGetValue(taskId, out task))
                    {
                        task = deployment;
                        var v3Id = string.Format("attachments/{0}/output-log", deployment.Reference.SourceId);
                        var attachment = sourceStore.DatabaseCommands.GetAttachment(v3Id);
                        if (attachment != null)
                        {
                            task.Attachment = attachment;
                        }
                    }

                    string projectGroupId;
                    // A project with no group skips the deployment with only a warning, so neither
                    // a Deployment nor a task is stored for it.
                    if (!projectGroupsByProjectId.TryGetValue(Map(sourceDeployment.ProjectId), out projectGroupId))
                    {
                       log.WarnFormat("Could not find project group for project '{0}'", sourceDeployment.ProjectId);
                        continue;
                    }

                    var d = new Deployment
                    {
                        Comments = sourceDeployment.Comments,
                        Created = sourceDeployment.Created,
                        EnvironmentId = Map(sourceDeployment.EnvironmentId),
                        ReleaseId = Map(sourceDeployment.ReleaseId),
                        ProjectId = Map(sourceDeployment.ProjectId),
                        ProjectGroupId = projectGroupId,
                        Name = sourceDeployment.Name,
                        ForcePackageDownload = sourceDeployment.ForcePackageDownload,
                    };
                    // This runs before the task is built, because d.Id is read for the task's
                    // DeploymentId argument.
                    StoreMappedDocument(destinationSession, d, deployment);

                    var sourceTask = task.BodyDynamic;
                    var t = new ServerTask
                    {
                        ActorId = null,
                        Arguments = { [Deploy.Arguments.DeploymentId] = d.Id },
                        Name = sourceTask.Name,
                        Description = sourceTask.Description,
                        CompletedTime = sourceTask.CompletedTime,
                        QueueTime = sourceTask.QueueTime,
                        LastUpdatedTime = sourceTask.LastUpdatedTime,
                        ErrorMessage = sourceTask.ErrorMessage,
                    };
                    // The start time is taken from the queue time, not from the source task.
                    t.StartTime = t.QueueTime;

                    if (sourceTask.State == "Paused" || sourceTask.State == "Executing")
                    {
                        log.WarnFormat("Task {0} was {1}; it will be marked as timed out", task.Reference.SourceId, sourceTask.State);
                        t.State = TaskState.TimedOut;
                    }
                    else
                    {
                        // Any other state is parsed by name. A name TaskState lacks makes
                        // Enum.Parse throw, which ends the import before SaveChanges.
                        t.State = (TaskState) Enum.Parse(typeof(TaskState), (string) sourceTask.State);
                    }

                    t.EnvironmentId = d.EnvironmentId;
                    t.ProjectId = d.ProjectId;

                    // Only a real source task is stored as mapped to its own document. When the
                    // deployment doubled as the task, its document was already mapped to d above.
                    if (task != deployment)
                    {
                        StoreMappedDocument(destinationSession, t, task);
                    }
                    else
                    {
                        destinationSession.Store(t);
                    }

                    // This is set after t is stored so that t.Id is available. The change is
                    // picked up by the session's SaveChanges.
                    d.TaskId = t.Id;

                    MapTaskLog(task, t);
                }

                // One SaveChanges writes all deployments and tasks from this call together.
                destinationSession.SaveChanges();
            }
        }
    }
}
