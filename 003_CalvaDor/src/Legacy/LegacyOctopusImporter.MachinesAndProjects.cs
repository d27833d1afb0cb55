/*
 * Converts legacy records into current documents: machines from dynamic source objects, and
 * projects, with their deployment process and variable set, from stored source documents.
 * MapMachine only builds and returns a machine, and returns null when none of its environments
 * map. MapProject writes into the given session: it stores the project first, then derives the
 * process and variable set ids from that project. Slugs in usedSlugs and counters in
 * snapshotCounters persist across calls, so results depend on what was mapped earlier.
 */
using System;
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Util;
using Raven.Client;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        private sealed partial class bw
        {
            public Machine MapMachine(dynamic source)
            {
                // The URI string must be absolute; a relative one makes the Uri constructor throw.
                Machine machine = new Machine(source.Name, new Uri(source.Uri, UriKind.Absolute), source.Thumbprint)
                {
                    IsDisabled = source.Disabled
                };
                machine.Roles.ReplaceAll((string[])source.Roles);
                machine.EnvironmentIds.ReplaceAll(bjt.MapAll((string[])source.Environments));

                // Callers must expect null here, which means the machine is skipped rather than
                // migrated with no environments.
                if (!machine.EnvironmentIds.Any())
                {
                    bjt.log.WarnFormat("The machine {0} in the source database is not assigned to any environments, so won't be migrated", machine.Name);
                    return null;
                }

                if (machine.Uri != null)
                {
                    var builder = new UriBuilder(machine.Uri);
                    builder.Scheme = "https";
                    if (tentaclePort.HasValue)
                    {
                        builder.Port = tentaclePort.Value;
                    }
                    machine.Uri = builder.Uri;
                }

                return machine;
            }

            public void MapProject(Document source, IDocumentSession session)
            {
                dynamic body = source.BodyDynamic;

                Project project = new Project(body.Name, body.Description)
                {
                    IsDisabled = body.IsDisabled,
                    DefaultToSkipIfAlreadyInstalled = true,
                    ProjectGroupId = bjt.Map(body.ProjectGroupId)
                };

                // Without a mapped group the project falls back to the first indexed group; First
                // throws if there are none.
                if (string.IsNullOrWhiteSpace(project.ProjectGroupId))
                {
                    project.ProjectGroupId = session.Query<ProjectGroup, ProjectGroupsIndex>().WaitForAges().First().Id;
                }

                // usedSlugs.Contains serves as the collision check, and adding the result keeps
                // later projects from getting the same slug.
                project.Slug = SlugGenerator.GenerateSlug(project.Name, usedSlugs.Contains);
                usedSlugs.Add(project.Slug);

                bjt.StoreMappedDocument(session, project, source);
                bjt.projectGroupsByProjectId[session.Advanced.GetDocumentId(project)] = project.ProjectGroupId;

                DeploymentProcess process = bjt.ConvertStepsToDeploymentProcess(allMachines, body);
                process.ProjectId = project.Id;

                VariableSet variables = bjt.ConvertVariables(body);
                variables.OwnerId = project.Id;

                // Both ids are derived from the project, so these stores need the project's id set
                // first.
                session.Store(process, DeploymentProcess.GetIdForOwner(project));
                session.Store(variables, VariableSet.GetIdForOwner(project));

                project.DeploymentProcessId = process.Id;
                project.VariableSetId = variables.Id;
                project.IncludedLibraryVariableSetIds.Add(LegacyVariableSetId);
                if (bjt.hasSqlDatabases)
                {
                    project.IncludedLibraryVariableSetIds.Add("libraryvariablesets-databases");
                }

                process.ModifiedSinceLastSnapshot = true;
                variables.ModifiedSinceLastSnapshot = true;

                bjt.allProjectIds.Add(project.Id);
            }

            public string copySnapshotSource(string s)
            {
                // Counting is per prefix: the first call with "x" returns "x-snapshot-1", the next
                // returns "x-snapshot-2".
                if (!snapshotCounters.ContainsKey(s))
                    snapshotCounters[s] = 0;
                snapshotCounters[s]++;
                return s + "-snapshot-" + snapshotCounters[s];
            }
        }
    }
}
