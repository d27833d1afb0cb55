using System.ComponentModel;
using Pipefish;
using Pipefish.Core;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.FileTransfer;
using Octopus.Platform.Deployment.Messages.PackageUpload;

namespace CalvaDor.Orchestration.PackageUpload
{
    /// <summary>
    /// This component is responsible for uploading a package to a specific Squid. It
    /// has three stages:
    ///  - CheckPresence is the first stage and asks the destination whether the package
    ///    is already installed on the target machine. If it's already
    ///    there, the process is complete.
    ///  - The second phase instructs the creation of a file transfer process to send the
    ///    package bytes to the destination.
    ///  - The final phase asks the destination to store the transferred file in its
    ///    package cache; once it is stored, the process is complete.
    /// </summary>
    [Description("Package Upload")]
    public class PackageUploader : PersistentActor<PackageUploadData>,
        ICreatedBy<UploadPackageCommand>,
        IReceive<UploadPackageCommand>,
        IReceive<FileSentEvent>,
        IReceive<TentaclePackageStatusReply>,
        IReceive<TentaclePackageStoredEvent>
    {
        /// <summary>
        /// Named so the presence check's pending operation can be tracked by the supervised aspect.
        /// </summary>
        private const string CheckPresenceOperation = "Check Presence";
        private readonly ISupervisedActivity supervised;

        public PackageUploader()
        {
            // Save our traces in a way that gets surfaced
            supervised = RegisterAspect<SupervisedActivity>();
        }

        public void Receive(UploadPackageCommand message)
        {
            supervised.Activity.InfoFormat("Uploading {0} to {1}", message.StoredPackage, message.DestinationSquid);
            // Replaces any earlier state, so a repeated command starts over from the beginning.
            Data = new PackageUploadData
            {
                Status = PackageUploadStatus.Initial,
                Package = message.StoredPackage,
                Destination = message.DestinationSquid,
                Logger = message.Logger
            };

            // ForceUpload skips the presence check and always sends the bytes.
            if (message.ForceUpload)
                Upload();
            else
                CheckPresence();
        }

        private void CheckPresence()
        {
            supervised.Activity.Verbose("Checking to see if the package is present on the tentacle");
            Data.Status = PackageUploadStatus.CheckingPresence;
            // The dispatched request's id is tied to the operation so the reply is matched to it.
            supervised.BeginOperation(CheckPresenceOperation, Dispatch(Data.Destination, new TentacleGetPackageStatusRequest(Data.Logger, Data.Package.Metadata)).Id);
        }

        public void Receive(TentaclePackageStatusReply message)
        {
            // Already present means finish at once with success; no bytes are sent and Store is
            // never reached.
            if (message.IsPackagePresent)
            {
                supervised.SucceedWithInfoFormat(new PackageUploadedEvent(), "Package {0} {1} with hash {2} has already been uploaded to tentacle {3}", Data.Package.PackageId, Data.Package.Version, Data.Package.Hash, Data.Destination);
                return;
            }
            Upload();
        }

        private void Upload()
        {
            supervised.Activity.VerboseFormat("Uploading package {0} {1} to tentacle {2}", Data.Package.PackageId, Data.Package.Version, Data.Destination);
            Data.Status = PackageUploadStatus.Uploading;
            // Sent without an explicit destination, unlike the tentacle requests; the destination
            // goes inside the command instead.
            supervised.BeginOperation("Send File", Dispatch(new SendFileCommand(Data.Logger, Data.Package.FullPath, Data.Destination, Data.Package.Size, Data.Package.Hash)).Id);
        }

        public void Receive(FileSentEvent message)
        {
            // Saved in Data before Store so the stored command can point the tentacle at the
            // received file.
            Data.DestinationFilePath = message.DestinationPath;
            Store();
        }

        private void Store()
        {
            supervised.Activity.Verbose("Storing the uploaded file in the package cache");
            Data.Status = PackageUploadStatus.Storing;
            supervised.BeginOperation("Store", Dispatch(Data.Destination, new TentacleStorePackageCommand(Data.Logger, Data.Package.Metadata, Data.DestinationFilePath)).Id);
        }

        public void Receive(TentaclePackageStoredEvent message)
        {
            // Last step: success is reported only after the tentacle confirms the package is
            // stored.
            supervised.SucceedWithInfoFormat(new PackageUploadedEvent(), "Package {0} {1} successfully uploaded to tentacle {2}", Data.Package.PackageId, Data.Package.Version, Data.Destination);
        }
    }
}
