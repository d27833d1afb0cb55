/*
 * Works out which packages must reach which machines for a deployment and fans the uploads out as
 * child UploadPackageActivity messages through Runtime.Execute. Each non-skipped package step of
 * the release is paired with every machine it targets. The step's package is looked up in the
 * downloaded package cache, duplicate pairs are removed, and the method returns early when none
 * remain.
 */
using System;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Shared.Activities;
using Octopus.Tentacle.Contracts;
using Octopus.Core.Packages;

namespace CalvaDor.Tasks.Deploy
{
    public class UploadPackagesActivity : Activity<UploadPackagesActivity.Message>
    {
        public class Message : ActivityMessage
        {
            public DownloadedPackageDictionary PackageCache { get; set; }
            public IDeploymentContext Context { get; set; }
            public bool ForceUpload { get; set; }
        }

        public override async System.Threading.Tasks.Task Execute(Message message)
        {
            var context = message.Context;
            var packageCache = message.PackageCache;

            Log.Info("Preparing to upload packages");
            // A null SkipSteps means no step is skipped. Only PackageStep instances are
            // considered, so other step types never cause uploads.
            var packagesThatNeedUploading = from step in context.Release.Steps.OfType<PackageStep>()
                                            where context.Deployment.SkipSteps == null || !context.Deployment.SkipSteps.Contains(step.Id)
                                            from machine in context.GetMachines(step)
                                            let package = packageCache.FindFor(step)
                                            select new {Machine = machine.Endpoint, Package = package};

            // Distinct on anonymous objects compares their Machine and Package values with Equals.
            // For example, two steps that yield an equal package for the same three endpoints give
            // 3 uploads, not 6.
            var uploads = packagesThatNeedUploading.Distinct().ToList();

            if (uploads.Count == 0)
            {
                Log.Info("No packages need to be uploaded");
                return;
            }

            // Each child message keeps the parent's ForceUpload flag and is named after the
            // package Id and the machine URI.
            var packageActivitiesNeeded = uploads.Select(pair => new UploadPackageActivity.Message
            {
                Name = string.Format("Upload package {0} to machine {1}", pair.Package.PackageId, pair.Machine.Uri),
                StoredPackage = pair.Package,
                Destination = pair.Machine,
                ForceUpload = message.ForceUpload
            }).ToList();

            // Checked once before the children start, since the await below hands all of them to
            // the runtime together.
            EnsureNotCanceled();
            Log.Info("Uploading packages...");
            await Runtime.Execute(packageActivitiesNeeded);
            Log.Info("Package upload complete!");
        }
    }
}
