/*
 * Runs a release's steps in order for one deployment and hands each one to the activity that
 * matches its concrete step type. When a deployment is being resumed, it starts just after the
 * step it stopped at. Steps listed in the deployment's SkipSteps are logged and passed over. If a
 * manual step actually pauses the deployment, the loop stops and the pause is reported back
 * through the message so the caller can tell a pause from a finished run.
 */
using System;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Shared.Activities;

namespace CalvaDor.Tasks.Deploy
{
    public class InstallationActivity : Activity<InstallationActivity.Message>
    {
        public override async System.Threading.Tasks.Task Execute(Message message)
        {
            var context = message.Context;
            var packages = message.PackageCache;
            var steps = context.Release.Steps;

            // An empty or whitespace result means a fresh run, so every step is kept. If the id is
            // not found, SkipWhile drops every step and nothing runs.
            var currentStep = context.Deployment.GetCurrentStepWhenResuming();

            if (!string.IsNullOrWhiteSpace(currentStep))
            {
                // Skip(1) also drops the step it stopped at, so that step is not run again. For
                // steps A,B,C,D resumed at B, only C and D run.
                steps = steps.SkipWhile(step => step.Id != currentStep).Skip(1).ToList();
            }

            foreach (var step in steps)
            {
                // The index comes from the full release list, not the filtered one, so numbering
                // stays the same after a resume. In the A,B,C,D example, C is still logged as
                // "Step 3".
                var stepIndex = context.Release.Steps.IndexOf(step) + 1;
                // Cancellation is checked before every step, so a cancel takes effect between
                // steps rather than in the middle of one.
                EnsureNotCanceled();

                // SkipSteps may be null, which means no steps are skipped.
                if ((context.Deployment.SkipSteps != null) &&
                    context.Deployment.SkipSteps.Contains(step.Id))
                {
                    Log.InfoFormat("Step {0}: {1} has been skipped", stepIndex, step.Name);
                    continue;
                }

                // The type checks are independent and each awaits its activity in turn. A step
                // that matches none of these types is passed over without any log entry.
                var packageStep = step as PackageStep;
                if (packageStep != null)
                {
                    await Runtime.Execute(new DeployPackageActivity.Message()
                    {
                        Name = string.Format("Step {0}: {1}", stepIndex, step.Name),
                        Tag = ActivityTags.Step(step.Id),
                        Context = context,
                        Step = packageStep,
                        Package = packages.FindFor(packageStep)
                    });
                }

                var emailStep = step as EmailStep;
                if (emailStep != null)
                {
                    await Runtime.Execute(new SendEmailActivity.Message()
                    {
                        Name = string.Format("Step {0}: {1}", stepIndex, step.Name),
                        Tag = ActivityTags.Step(step.Id),
                        Context = context,
                        Step = emailStep
                    });
                }

                var scriptStep = step as ScriptStep;
                if (scriptStep != null)
                {
                    await Runtime.Execute(new RunScriptActivity.Message()
                    {
                        Name = string.Format("Step {0}: {1}", stepIndex, step.Name),
                        Tag = ActivityTags.Step(step.Id),
                        Context = context,
                        Step = scriptStep
                    });
                }

                // FTP steps and Azure cloud service steps both go to ServerSideDeploymentActivity,
                // each with the package found for that step.
                var ftpStep = step as FileTransferProtocolStep;
                if (ftpStep != null)
                {
                    await Runtime.Execute(new ServerSideDeploymentActivity.Message()
                    {
                        Name = string.Format("Step {0}: {1}", stepIndex, step.Name),
                        Tag = ActivityTags.Step(step.Id),
                        Context = context,
                        Step = ftpStep,
                        Package = packages.FindFor(ftpStep)
                    });
                }

                var azureCloudServicePackageStep = step as AzureCloudServicePackageStep;
                if (azureCloudServicePackageStep != null)
                {
                    await Runtime.Execute(new ServerSideDeploymentActivity.Message()
                    {
                        Name = string.Format("Step {0}: {1}", stepIndex, step.Name),
                        Tag = ActivityTags.Step(step.Id),
                        Context = context,
                        Step = azureCloudServicePackageStep,
                        Package = packages.FindFor(azureCloudServicePackageStep)
                    });
                }

                var manualStep = step as ManualStep;
                if (manualStep != null)
                {
                    var pauseMessage = new PauseDeploymentActivity.Message()
                    {
                        Name = string.Format("Step {0}: {1}", stepIndex, step.Name),
                        Tag = ActivityTags.Step(step.Id),
                        Context = context,
                        Step = manualStep
                    };

                    await Runtime.Execute(pauseMessage);
                    // WasPaused is set by PauseDeploymentActivity. It stays false when the manual
                    // step does not apply to this environment, and then the loop continues.
                    if (pauseMessage.WasPaused)
                    {
                        message.WasPaused = true;
                        // Breaking here leaves every later step unrun.
                        break;
                    }
                }
            }
        }

        public class Message : ActivityMessage
        {
            public DownloadedPackageDictionary PackageCache { get; set; }
            public IDeploymentContext Context { get; set; }
            public bool WasPaused { get; set; }
        }
    }
}
