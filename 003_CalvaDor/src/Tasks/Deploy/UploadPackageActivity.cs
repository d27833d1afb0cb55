/*
 * Uploads one stored package to one machine endpoint by passing the package, the destination, the
 * ForceUpload flag and the activity log to the injected IPackagePusher inside StartNew.
 * UploadPackagesActivity builds one such message for each distinct package and machine pair.
 */
using Octopus.Core.Model;
using Octopus.Shared.Activities;
using Octopus.Core.Packages;

namespace CalvaDor.Tasks.Deploy
{
    public class UploadPackageActivity : Activity<UploadPackageActivity.Message>
    {
        private readonly IPackagePusher pusher;

        public UploadPackageActivity(IPackagePusher pusher)
        {
            this.pusher = pusher;
        }

        public class Message : ActivityMessage
        {
            public StoredPackage StoredPackage { get; set; }
            public MachineEndpoint Destination { get; set; }
            public bool ForceUpload { get; set; }
        }

        public override System.Threading.Tasks.Task Execute(Message message)
        {
            return StartNew(() =>
            {
                pusher.Push(message.StoredPackage, message.Destination, message.ForceUpload, Log);                
            });
        }
    }
}
