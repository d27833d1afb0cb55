using System;
using System.Linq;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Variables;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.Migrate
{
    /// <summary>
    /// For each project, picks the first deployment action that has a NuGet package id property and
    /// makes that step's package the source of the project's release version. Projects with no such
    /// step are only logged and keep their template-based versioning.
    /// </summary>
    internal class DefaultToPackageBasedReleaseVersioning : Migration
    {
        readonly ILog log = Octopus.Platform.Diagnostics.Log.Octopus();

        public override int Priority => 3;

        public override void Execute(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                // Waits for the project summary index to catch up before fetching, so projects
                // stored by earlier migrations are included.
                var projects = session.Query<Project, ProjectSummaryIndex>().WaitForAges().FetchAllUnsynchronized();
                
                foreach(var project in projects)
                {
                    var deploymentProcess = session.Load<DeploymentProcess>(project.DeploymentProcessId);
                    // AllActions is searched in order, so with several package steps the first one
                    // found is the donor.
                    var action = deploymentProcess.AllActions.FirstOrDefault(a => a.Properties.ContainsKey(SpecialVariables.Action.Package.NuGetPackageId));
                    if(action == null)
                    {
                        log.VerboseFormat("Project {0} does not contain any package steps, so default template-based release versioning will be used.", project.Name);
                    }
                    else
                    {
                        log.VerboseFormat("Using package from step {0} to version {1}.", action, project.Name);
                        // Replaces any existing versioning strategy with one that names only the
                        // donor step id.
                        project.VersioningStrategy = new VersioningStrategy
                        {
                            DonorPackageStepId = action.Id
                        };
                    }
                }
                // A single SaveChanges after the loop persists every modified project in one
                // batch.
                session.SaveChanges();
            }
        }
    }
}
