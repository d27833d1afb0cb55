/*
 * Describes a package file in the local store and adds its content hash to the base record. The
 * JSON constructor restores the hash and size as saved. Create instead reads the file to compute
 * both, retries IO failures, and falls back to an empty hash and zero size when the file stays
 * unreadable.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Polly;

namespace Octopus.Core.Packages
{
    public class StoredPackage : BasicStoredPackage
    {
        [JsonConstructor]
        public StoredPackage(string packageId,
            [JsonConverter(typeof(OctopusVersionConverter), true)]
            IVersion version,
            string fullPath,
            string hash,
            long size,
            string fileExtension)
            : base(packageId, version, fullPath, fileExtension)
        {
            Hash = hash;
            Size = size;
        }

        /// <summary>
        /// Leaves Hash unset; only Create calls it, and Create assigns Hash before returning.
        /// </summary>
        private StoredPackage(string packageId, IVersion version, string fullPath, string fileExtension)
            : base(packageId, version, fullPath, fileExtension)
        {
        }

        public static StoredPackage Create(string packageId,
            IVersion version,
            string fullPath,
            string fileExtension,
            ITaskLog? logger = null)
        {
            var package = new StoredPackage(packageId, version, fullPath, fileExtension);
            // WaitAndRetry(4) allows up to five attempts in all and handles only IOException, so
            // other exceptions escape Create. Each retry is logged verbosely when a logger is
            // given.
            var retryPolicy = Policy.Handle<IOException>()
                .WaitAndRetry(4,
                    RetryPolicyHelpers.CreateExponentialBackoffDelay(TimeSpan.FromSeconds(1),
                        TimeSpan.FromSeconds(5),
                        TimeSpan.FromSeconds(10)),
                    (ex, _, _) => logger?.Verbose(ex, "Error reading package file."));

            try
            {
                retryPolicy.Execute(() =>
                {
                    using var fileStream = File.OpenRead(fullPath);
                    package.Hash = HashCalculator.Hash(fileStream);
                    package.Size = fileStream.Length;
                });
            }
            catch (IOException ex)
            {
                // Reached only after every attempt has failed with an IOException.
                logger?.Warn(ex, "Error encountered while reading package file.");
                // if it is not able to read the package hash, it is ok to proceed
                package.Hash = string.Empty;
                package.Size = 0;
            }

            return package;
        }

        /// <summary>
        /// Holds the HashCalculator digest of the file contents, or an empty string when Create
        /// could not read the file.
        /// </summary>
        public string Hash { get; private set; }
    }
}
