/*
 * Copies a legacy Octopus database into the destination document store, one document kind at a
 * time, in an order where each step can resolve references to items imported before it. Users come
 * first, then teams, certificates, a shared legacy variable set, feeds, retention policies,
 * environments, machines, project groups, projects, releases and finally deployments with their
 * server tasks. Imported source ids are tracked in identityMap, which the later steps and the
 * Everyone team rely on. Three pieces of state carry results from one step to later ones: the
 * project-to-group lookup, the release snapshot counters and the set of used slugs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Certificates;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.NuGet;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using Octopus.Platform.Model.BuiltInTasks;
using Octopus.Platform.Security.Certificates;
using Octopus.Platform.Util;
using Raven.Client;
using Raven.Json.Linq;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        /// <summary>
        /// Runs every import step in sequence. tentaclePort, when given, replaces the port of every
        /// imported machine URI. upnSuffix is not read anywhere in this method.
        /// </summary>
        void DoTheMigration(int? tentaclePort, string upnSuffix)
        {
            // Users must be imported before teams and the Everyone step, because both resolve user
            // ids through the identity map that this import fills.
            ImportSimple<User>("users", source => new User
            {
                Username = source.Username,
                DisplayName = source.FullName,
                Email = source.EmailAddress,
                IsActive = source.IsActive,
                IsService = source.IsService,
                Password = source.Password
            },
                user => user.Username,
                user => user.Username);

            // Each legacy group becomes a team. The administrators group is merged into the
            // existing built-in administrators team instead of creating a new one.
            ImportComplex<Team>("groups", (source, session) =>
            {
                var grp = source.BodyDynamic;

                Team team;
                if (source.Reference.SourceId == "groups-administrators")
                {
                    log.Info("Group " + grp.Name + " is administrator: true");
                    team = session.Load<Team>(Team.OctopusAdministratorsTeamId);
                }
                else
                {
                    log.Info("Group " + grp.Name + " is administrator: false");
                    team = new Team(grp.Name);
                }

                // Member ids are translated from source user ids to destination ids, so this
                // relies on the users import having already run.
                team.MemberUserIds.AddRange(MapAll((string[]) grp.Users));
                StoreMappedDocument(session, team, source);
            }, team => team.Name, grp => grp.Name);

            // Every imported user joins the built-in Everyone team. Users are recognised by a
            // destination id starting with "users-" among all identity map entries.
            using (var session = destinationStore.SafeOpenSession())
            {
                var everyoneInDb = session.LoadRequired<Team>(Team.EveryoneTeamId);
                // This takes every user in the map, not only those in a team. Existing members are
                // kept, because AddRange appends to the list rather than replacing it.
                everyoneInDb.MemberUserIds.AddRange(identityMap.Values.Where(m => m.DestinationId.StartsWith("users-")).Select(r => r.DestinationId));
                session.SaveChanges();
            }

            // The two legacy certificates are optional. A missing one gives null and is skipped by
            // the filter below.
            var certs = new[] { Load("certificate-global"), Load("certificate-azure") };
            using (var session = destinationStore.SafeOpenSession())
            {
                foreach (var cert in certs.Where(c => c != null))
                {
                    // The destination certificate is loaded under the source id, so it is expected
                    // to exist already with the same id. Its X.509 data is replaced by the legacy
                    // base64 certificate, which is then re-encrypted with this importer's
                    // encryption setting.
                    var mappedCert = session.Load<Certificate>(cert.Reference.SourceId);
                    var base64Cert = cert.Body.Value<string>("CertificateBase64Encoded");
                    var cert2 = CertificateEncoder.FromBase64String(base64Cert);
                    mappedCert.SetX509Certificate(cert2, encryption);
                }
                session.SaveChanges();
            }

            using (var session = destinationStore.SafeOpenSession())
            {

                // The legacy variable set is created only when its library set is absent, so
                // running the migration again leaves an existing set untouched.
                var libSet = session.Load<LibraryVariableSet>(LegacyVariableSetId);

                if (libSet == null)
                {
                    // The frozen snapshot holds both the legacy and RedGate conversion variables.
                    // It is stored under the snapshot id that the library set points to through
                    // VariableSetId.
                    var variableSet = new VariableSet();
                    foreach (var item in LegacyConversionVariables)
                        variableSet.Variables.Add((item));

                    foreach (var item in RedGateConversionVariables)
                        variableSet.Variables.Add((item));

                    variableSet.IsFrozen = true;
                   
                    session.Store(variableSet, LegacyVariableSetSnapshotId);

                    var legacyVariableSet = new LibraryVariableSet
                    {
                        Name = "Legacy Variable Mappings",
                        Description = "These variables were used or provided by earlier versions of Octopus Deploy. " +
                                        "They're added to migrated projects for convenience, this set should be deleted if they're no longer required.",
                        VariableSetId = LegacyVariableSetSnapshotId
                    };
                    session.Store(legacyVariableSet, LegacyVariableSetId);

                    // OwnerId is set after Store but before SaveChanges. The session still tracks
                    // variableSet, so the change is written in the same save.
                    variableSet.OwnerId = LegacyVariableSetId;

                    session.SaveChanges();
                }
            }

            // Only the feed name, URI and username are carried over. No password is copied.
            ImportSimple<Feed>("feeds", source =>
            {
                var feed = new Feed(source.Name, source.FeedUri);
                feed.Username = source.Username;
                return feed;
            }, feed => feed.Name, f => f.Name);

            // Retention policies need their own session-level handling, because the built-in
            // keep-all policy is mapped rather than copied.
            ImportComplex<RetentionPolicy>("retentionpolicies", (doc, session) =>
            {
                // The keep-all policy maps to itself. Its reference is added to the identity map
                // directly and no document is stored, so later lookups of this id resolve to the
                // existing built-in policy.
                if (doc.Reference.SourceId == RetentionPolicy.KeepAllId)
                {
                    doc.Reference.DestinationId = doc.Reference.SourceId;
                    identityMap.Add(doc.Reference.SourceId, doc.Reference);
                    return;
                }

                var source = doc.BodyDynamic;

                var policy = new RetentionPolicy
                {
                    Name = source.Name
                };

                // Each of the three periods keeps its legacy quantity. The legacy unit value goes
                // through Unit before becoming a destination unit.
                policy.TentacleDeployments = new RetentionPeriod(source.TentacleDeployments.QuantityToKeep, Unit(source.TentacleDeployments.Unit));
                policy.DeployedReleases = new RetentionPeriod(source.DeployedReleases.QuantityToKeep, Unit(source.DeployedReleases.Unit));
                policy.UndeployedReleases = new RetentionPeriod(source.UndeployedReleases.QuantityToKeep, Unit(source.UndeployedReleases.Unit));

                StoreMappedDocument(session, policy, doc);
            },
                rp => rp.Name,
                rp => rp.Name);

            // Both sets compare case-insensitively, so "Web" and "web" count as one entry.
            var machineNamesInUse = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var machineRoles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            ImportComplex<DeploymentEnvironment>("deploymentenvironments", (source, session) =>
            {
                var document = source.BodyDynamic;
                var environment = new DeploymentEnvironment
                {
                    Name = document.Name
                };

                // Every allowed role is copied onto the environment and also collected into
                // machineRoles across all environments.
                foreach (var role in document.AllowedMachineRoles)
                {
                    environment.AllowedMachineRoles.Add(role);

                    machineRoles.Add(role);
                }

                StoreMappedDocument(session, environment, source);
            }, env => env.Name, e => e.Name);

            ImportSimple<Machine>("machines", source =>
            {
                var document = source;

                // A missing fingerprint becomes an empty string instead of null.
                var machine = new Machine
                {
                    Name = document.Name,
                    Fingerprint = document.Fingerprint ?? string.Empty
                };
                // ReplaceAll overwrites roles and environment ids rather than adding to them.
                // Environment ids are mapped, so environments must already be imported.
                machine.Roles.ReplaceAll((string[]) document.Roles);
                machine.EnvironmentIds.ReplaceAll(MapAll((string[]) document.Environments));

                // The scheme is always forced to https. The source port is kept unless a tentacle
                // port is given.
                var uri = new UriBuilder((string) document.Uri) { Scheme = "https" };
                if (tentaclePort.HasValue)
                {
                    uri.Port = tentaclePort.Value;
                }
                machine.Uri = uri.Uri;

                return machine;
            }, mach => mach.Name, m => m.Name);

            Machine[] allMachines;
            // Waits on the machines index so the query reflects the machines just imported.
            using (var session = destinationStore.SafeOpenSession())
                allMachines = session.Query<Machine, MachinesIndex>().WaitForAges().FetchAllUnsynchronized();

            ImportSimple<ProjectGroup>("projectgroups", source =>
            {
                var projectGroup = new ProjectGroup
                {
                    Name = source.Name,
                    RetentionPolicyId = Map(source.RetentionPolicyId, RetentionPolicy.KeepAllId)
                };

                projectGroup.EnvironmentIds.ReplaceAll(MapAll((string[]) source.Environments));

                return projectGroup;
            }, pgrp => pgrp.Name, pg => pg.Name);

            // Pre-filled with the slugs of projects already in the destination, so imported slugs
            // are checked against those as well as each other.
            var usedSlugs = new HashSet<string>();
            using (var session = destinationStore.SafeOpenSession())
                usedSlugs.AddRange(session.Query<Project, ProjectSummaryIndex>().StreamAll(session).Select(p => p.Slug));

            ImportComplex<Project>("projects", (source, session) =>
            {
                var document = source.BodyDynamic;
                var project = new Project
                {
                    Name = document.Name,
                    RetentionPolicyId = Map(document.RetentionPolicyId, RetentionPolicy.KeepAllId),
                    ProjectGroupId = Map(document.ProjectGroupId),
                    Slug = document.Slug
                };

                // The legacy slug is passed through EnsureUniqueSlug together with usedSlugs
                // before the project is stored.
                project.Slug = Slugger.EnsureUniqueSlug(project.Slug, usedSlugs);

                StoreMappedDocument(session, project, source);
                // Deployments look up their project group here by the mapped project id.
                // project.Id is read after StoreMappedDocument has handled the project.
                projectGroupsByProjectId[project.Id] = project.ProjectGroupId;
            }, prj => prj.Name, p => p.Name);

            var snapshotCounters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Hands out sequential snapshot ids per owner, matched case-insensitively. The first
            // call for "projects-1" gives "projects-1-snapshot-1" and the second
            // "projects-1-snapshot-2", because TryGetValue leaves counter at 0 for an unseen
            // owner.
            Func<string, string> snapshot = ownerId =>
            {
                int counter;
                snapshotCounters.TryGetValue(ownerId, out counter);
                counter++;
                snapshotCounters[ownerId] = counter;
                return ownerId + "-snapshot-" + counter;
            };
            var duplicateReleases = new HashSet<string>();
            // Releases use the snapshot generator for their owners' variable snapshots. Both key
            // selectors are null for this import.
            ImportComplex<Release>("releases", (source, session) => ImportRelease(source, session, snapshot, duplicateReleases), null, null);

            // Once all releases are in, each owner's snapshot pointers are brought up to date,
            // using one session per owner.
            foreach (var counter in snapshotCounters)
            {
                using (var session = destinationStore.SafeOpenSession())
                {
                    // The owner is loaded as dynamic because it can be any document type that has
                    // snapshots. An id that no longer resolves is logged and skipped.
                    var owner = (IHaveSnapshots) session.Load<dynamic>(counter.Key);
                    if (owner == null)
                    {
                        log.Error("Could not find: " + counter.Key);
                        continue;
                    }

                    // LastSnapshotNumber only ever rises, so a higher existing number is kept.
                    // LastSnapshotId always points at the last id generated, for example
                    // "projects-1-snapshot-3" after three snapshots.
                    if (owner.LastSnapshotNumber < counter.Value)
                        owner.LastSnapshotNumber = counter.Value;

                    owner.LastSnapshotId = counter.Key + "-snapshot-" + counter.Value;
                    session.SaveChanges();
                }
            }

            // Each collection of deployments passed to the callback is processed in two phases.
            // The linked legacy tasks are first read from the source store, then deployments and
            // tasks are written to the destination in one save.
            LoadAll("deployments", deployments =>
            {
                var taskIds = new List<string>();
                // Blank or whitespace task ids are left out of the bulk load.
                foreach (var document in deployments)
                {
                    var taskId = (string) document.BodyDynamic.TaskId;
                    if (!string.IsNullOrWhiteSpace(taskId))
                        taskIds.Add(taskId);
                }

                IDictionary<string, Document> tasks;
                using (var sourceSession = sourceStore.SafeOpenSession())
                {
                    // Ids with no task document come back as null and are filtered out. Each
                    // remaining task is paired with its "output-log" attachment, if one exists.
                    var taskBodies = sourceSession.Load<RavenJObject>(taskIds);
                    tasks = taskBodies
                        .Where(t => t != null)
                        .Distinct()
                        .Select(t => AsDocument(t, sourceSession))
                        .Select(t =>
                        {
                            var attachment = sourceSession.Advanced.DocumentStore.DatabaseCommands.GetAttachment(string.Format("attachments/{0}/output-log", t.Reference.SourceId));
                            if (attachment != null)
                                t.Attachment = attachment;
                            return t;
                        })
                        .ToDictionary(t => t.Reference.SourceId, t => t, StringComparer.OrdinalIgnoreCase);
                }

                using (var destinationSession = destinationStore.SafeOpenSession())
                {
                    foreach (var member in deployments)
                    {
                        var deploymentDocument = member.BodyDynamic;
                        // Deployments for projects that IsProjectRelevant rejects are logged and
                        // skipped without creating anything.
                        if (!IsProjectRelevant(Map(deploymentDocument.ProjectId)))
                        {
                            log.Verbose("Ignoring deployment for project: " + deploymentDocument.ProjectId);
                        }
                        else
                        {
                            Document singleDeploymentTask = null;
                            // When a deployment has no task id, or its task was not found, the
                            // deployment document itself serves as the task source. In that case
                            // its own output log attachment is attached to it.
                            if (deploymentDocument.TaskId == null || !tasks.TryGetValue(deploymentDocument.TaskId, out singleDeploymentTask))
                            {
                                singleDeploymentTask = member;
                                var attachment = sourceStore.DatabaseCommands.GetAttachment(string.Format("attachments/{0}/output-log", member.Reference.SourceId));
                                if (attachment != null)
                                    singleDeploymentTask.Attachment = attachment;
                            }

                            string projectGroupId;
                            // A deployment whose project was never recorded in the project group
                            // lookup is skipped with a warning, so no deployment or task is
                            // created for it.
                            if (!projectGroupsByProjectId.TryGetValue(Map(deploymentDocument.ProjectId), out projectGroupId))
                            {
                                log.WarnFormat("Could not find project group for project '{0}'", deploymentDocument.ProjectId);
                            }
                            else
                            {
                                var deployment = new Deployment();

                                deployment.Comments = deploymentDocument.Comments;
                                deployment.Created = (DateTimeOffset) deploymentDocument.Created;
                                deployment.EnvironmentId = Map(deploymentDocument.EnvironmentId);
                                deployment.ReleaseId = Map(deploymentDocument.ReleaseId);
                                deployment.ProjectId = Map(deploymentDocument.ProjectId);
                                deployment.ProjectGroupId = projectGroupId;
                                deployment.Name = deploymentDocument.Name;
                                deployment.ForcePackageDownload = deploymentDocument.ForcePackageDownload;

                                StoreMappedDocument(destinationSession, deployment, member);

                                var taskDocument = singleDeploymentTask.BodyDynamic;
                                var task = new ServerTask();
                                task.ActorId = null;
                                // The task is linked to its deployment through the DeploymentId
                                // argument. This uses deployment.Id as it stands after
                                // StoreMappedDocument.
                                task.Arguments[Deploy.Arguments.DeploymentId] = deployment.Id;
                                task.Name = taskDocument.Name;
                                task.Description = taskDocument.Description;
                                task.CompletedTime = taskDocument.CompletedTime;
                                task.QueueTime = taskDocument.QueueTime;
                                // The start time is not carried over; it is set equal to the queue
                                // time.
                                task.StartTime = task.QueueTime;
                                task.LastUpdatedTime = taskDocument.LastUpdatedTime;
                                task.ErrorMessage = taskDocument.ErrorMessage;

                                // A task that was paused or executing in the legacy store cannot
                                // resume after migration, so it is recorded as timed out. Any
                                // other state name is parsed into TaskState by name, and
                                // Enum.Parse throws if the name does not match.
                                if (taskDocument.State == "Paused" || taskDocument.State == "Executing")
                                {
                                    log.WarnFormat("Task {0} was {1}; it will be marked as timed out", singleDeploymentTask.Reference.SourceId, taskDocument.State);
                                    task.State = TaskState.TimedOut;
                                }
                                else
                                {
                                    task.State = (TaskState) Enum.Parse(typeof(TaskState), (string) taskDocument.State);
                                }

                                task.EnvironmentId = deployment.EnvironmentId;
                                task.ProjectId = deployment.ProjectId;

                                // A separate legacy task gets its own identity map entry. When the
                                // deployment document stood in as the task, its reference is
                                // already used by the deployment, so the task is stored without
                                // mapping.
                                if (singleDeploymentTask != member)
                                    StoreMappedDocument(destinationSession, task, singleDeploymentTask);
                                else
                                    destinationSession.Store(task);

                                // deployment.TaskId is set after both documents are in the
                                // session. The session still tracks the deployment, so this link
                                // is written by the SaveChanges below.
                                deployment.TaskId = task.Id;

                                // MapTaskLog receives the task's source document together with the
                                // new destination task.
                                MapTaskLog(singleDeploymentTask, task);
                            }
                        }
                    }
                    // One save covers every deployment and task created for this set of
                    // deployments.
                    destinationSession.SaveChanges();
                }
            });
        }
    }
}
