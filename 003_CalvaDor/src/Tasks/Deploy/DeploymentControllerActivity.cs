/*
 * Runs a whole deployment task. It first loads the deployment and the documents it references into
 * a DeploymentContext. It then awaits three child activities in order: download, upload, then
 * installation. Cancellation is checked between the steps. The Downloaded cache from the download
 * message feeds both later steps, so the download must finish first. On a continuation run the
 * upload is skipped, and the download and install steps get different names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Indexes.MachinesByEnvironment;
using Octopus.Core.Model;
using Octopus.Shared.Activities;
using Octopus.Core.Persistance;
using Octopus.Core.Model.Security;
using Raven.Client;
using Raven.Client.Linq;

namespace CalvaDor.Tasks.Deploy
{
    public class DeploymentControllerActivity : Activity<DeploymentControllerActivity.Message>
    {
        private readonly IUnitOfWorkFactory unitOfWork;

        public DeploymentControllerActivity(IUnitOfWorkFactory unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        public override async System.Threading.Tasks.Task Execute(Message message)
        {
            EnsureNotCanceled();

            var context = LoadDeployment(message.Arguments);

            EnsureNotCanceled();

            // The message is kept in a variable, assigned inside the call, so that its Downloaded
            // property can be read from the same object once the awaited activity has filled it.
            DownloadPackagesActivity.Message downloadPackagesActivity;
            await Runtime.Execute(downloadPackagesActivity = new DownloadPackagesActivity.Message
            {
                Name = context.IsContinuation ? "Ensure packages have not been deleted" : "Downloading packages from NuGet servers",
                Tag = ActivityTags.DownloadNuGetPackages(),
                Context = context,
            });

            EnsureNotCanceled();

            // Upload runs only on a first run; a continuation goes straight from the package check
            // to installation. ForceRedeployment is passed through as ForceUpload.
            if(!context.IsContinuation)
            {
                await Runtime.Execute(new UploadPackagesActivity.Message
                {
                    Name = "Uploading packages to Tentacles",
                    Tag = ActivityTags.UploadNuGetPackages(),
                    PackageCache = downloadPackagesActivity.Downloaded,
                    ForceUpload = context.Deployment.ForceRedeployment,
                    Context = context,
                });

                EnsureNotCanceled();
            }

            InstallationActivity.Message installationActivity;
            await Runtime.Execute(installationActivity = new InstallationActivity.Message
            {
                Name = context.IsContinuation ? "Continue with deployment" : "Execute deployment steps",
                Context = context,
                PackageCache = downloadPackagesActivity.Downloaded
            });

            // WasPaused is read from the message object after the awaited run, and it decides
            // which log line marks the end.
            Log.Info(installationActivity.WasPaused ? "Deployment paused for a manual step" : "Deployment complete!");
        }

        public class Message : StartControllerMessage
        {
        }

        /// <summary>
        /// The arguments string is used directly as the ID of the Deployment document to load.
        /// </summary>
        private DeploymentContext LoadDeployment(string arguments)
        {
            return unitOfWork.InSession(session =>
            {
                // With RavenDB, Include fetches the referenced environment, project, release and
                // task along with the deployment, so the later Load calls for those IDs are served
                // by the session without extra round trips.
                var deployment = session
                    .Include<Deployment>(d => d.EnvironmentId)
                    .Include<Deployment>(d => d.ProjectId)
                    .Include<Deployment>(d => d.ReleaseId)
                    .Include<Deployment>(d => d.TaskId)
                    .Load(arguments);

                // A missing deployment fails the activity with its ID in the message, before any
                // other documents are read.
                if(deployment == null)
                    throw new ActivityFailedException(string.Format("A deployment with ID '{0}' was not found.", arguments));

                var environment = session.Load<DeploymentEnvironment>(deployment.EnvironmentId);

                // A missing environment yields an empty machine list. Otherwise the
                // MachinesByEnvironment index results for this environment are fetched in full,
                // each machine is loaded through the included MachineId, and disabled machines are
                // dropped.
                var machines = environment == null ? new List<Machine>() : session.Query<MachinesByEnvironment.Result, MachinesByEnvironment>()
                    .AsProjection<MachinesByEnvironment.Result>()
                    .Include(m => m.MachineId)
                    .Where(m => m.EnvironmentId == environment.Id)
                    .FetchAll()
                    .Select(r => session.Load<Machine>(r.MachineId))
                    .Where(m => !m.Disabled)
                    .ToList();

                var project = session.Load<Project>(deployment.ProjectId);
                // The group is null whenever the project could not be loaded.
                var group = project == null ? null : session.Load<ProjectGroup>(project.ProjectGroupId);

                // With no group, or a group whose RetentionPolicyId is blank or whitespace, the
                // policy falls back to the one stored under RetentionPolicy.KeepAllId.
                var retentionPolicy = group == null || string.IsNullOrWhiteSpace(group.RetentionPolicyId)
                                          ? session.Load<RetentionPolicy>(RetentionPolicy.KeepAllId)
                                          : session.Load<RetentionPolicy>(group.RetentionPolicyId);

                // The Azure certificate is loaded by a fixed document ID and turned into an X509
                // certificate for the context.
                var azureAccount = session.Load<Certificate>(Certificate.AzureId);
                var azure = azureAccount.CreateX509Certificate();

                // The task and release are loaded here by ID, after the Include above. Every Feed
                // document returned by the query is passed in, together with the singleton SMTP
                // configuration.
                return new DeploymentContext(deployment,
                                      session.Load<Core.Model.Task>(deployment.TaskId),
                                      session.Load<Release>(deployment.ReleaseId),
                                      project,
                                      environment,
                                      machines,
                                      session.Query<Feed>().ToList(),
                                      group,
                                      retentionPolicy,
                                      session.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId),
                                      azure);
            });
        }
    }
}
