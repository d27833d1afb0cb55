/*
 * Uploads a stored package file to a tentacle through the package-service broker. Push makes one
 * broker call, in which it asks the service whether it already has the package by its metadata.
 * Only if it does not is the file streamed in fixed-size chunks by UploadFile, ending with
 * FinalizeUpload. All of these service calls run inside the same callback, so they share one
 * channel.
 */
using System;
using System.IO;
using log4net;
using Octopus.Core.Model;
using CalvaDor.Proxies;
using Octopus.Shared.Activities;
using Octopus.Tentacle.Contracts;
using Octopus.Core.Packages;
using Octopus.Shared.Util;

namespace CalvaDor.Tasks.Deploy
{
    public class PackagePusher : IPackagePusher
    {
        /// <summary>
        /// 128 KiB, that is 131072 bytes, per chunk sent to the service.
        /// </summary>
        private const int ChunkSize = 128 * 1024;
        readonly IClientBroker<IPackageService> packageService;
        readonly IOctopusFileSystem fileSystem;

        public PackagePusher(IClientBroker<IPackageService> packageService, IOctopusFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
            this.packageService = packageService;
        }

        public void Push(StoredPackage package, MachineEndpoint destination, bool forceUpload, IActivityLog log)
        {
            log.DebugFormat("Uploading package {0} {1} to tentacle {2}", package.PackageId, package.Version, destination);

            packageService.CallOneWay(destination, service =>
            {
                var existence = service.BeginUpload(package.Metadata);
                // When the tentacle already has the package, no bytes are sent and FinalizeUpload
                // is not called.
                if (existence == PackageExistance.AlreadyHave)
                {
                    log.InfoFormat("Package {0} {1} with hash {2} has already been uploaded to tentacle {3}", package.PackageId, package.Version, package.Hash, destination);
                    return;
                }

                UploadFile(service, package.FullPath, log);

                log.InfoFormat("Package {0} {1} successfully uploaded to tentacle {2}", package.PackageId, package.Version, destination);
            });
        }

        void UploadFile(IPackageService service, string fullPath, IActivityLog log)
        {
            log.Debug("Beginning upload...");
            using (var fileStream = fileSystem.OpenFile(fullPath, FileAccess.Read, FileShare.Read))
            {
                // The buffer is reused across reads; full chunks are sent without copying.
                var buffer = new byte[ChunkSize];
                long total = 0;
                int count;
                do
                {
                    count = fileStream.Read(buffer, 0, ChunkSize);
                    // A zero-byte read means end of file; for an empty file this exits before any
                    // chunk or progress line, so the percentage never divides by a zero length.
                    if (count == 0) break;
                    total += count;

                    // Example: a 300 KiB file reads 128, 128 and then 44 KiB; the last read is
                    // copied into a 44 KiB array so that stale bytes from the previous read are
                    // not sent.
                    if (count == ChunkSize)
                        service.UploadChunk(buffer);
                    else
                    {
                        var lastBytes = new byte[count];
                        Array.Copy(buffer, lastBytes, count);
                        service.UploadChunk(lastBytes);
                    }

                    // Progress is the bytes read so far over the file length; after the second
                    // chunk of a 300 KiB file this is 256/300, shown as 85%.
                    log.OverwritePrevious().DebugFormat("Uploaded {0} of {1} ({2:n0}%)", total.ToFileSizeString(), fileStream.Length.ToFileSizeString(), ((double)total / (double)fileStream.Length) * 100.0);
                } while (count > 0);

                log.OverwritePrevious();
                service.FinalizeUpload();
            }
        }
    }
}
