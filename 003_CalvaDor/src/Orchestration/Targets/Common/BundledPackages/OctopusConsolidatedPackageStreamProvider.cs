/*
 * Lets consolidated package code read one fixed file through IOctopusFileSystem, opening a new
 * read-only stream each time it is asked.
 */
using System.IO;
using Octopus.Calamari.ConsolidatedPackage.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    /// <summary>
    /// Adapter to provide a consolidated calamari package from the
    /// package store 
    /// </summary>
    public class OctopusConsolidatedPackageStreamProvider : IConsolidatedPackageStreamProvider
    {
        private readonly IOctopusFileSystem fileSystem;
        private readonly string filename;

        public OctopusConsolidatedPackageStreamProvider(IOctopusFileSystem fileSystem, string filename)
        {
            this.fileSystem = fileSystem;
            this.filename = filename;
        }
        
        public Stream OpenStream()
        {
            // Read sharing allows several readers to hold the file open at once; the caller
            // disposes the stream.
            return fileSystem.OpenFile(filename, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Factory signature that takes only the file name; the file system comes from whoever
        /// creates the factory.
        /// </summary>
        public delegate OctopusConsolidatedPackageStreamProvider Factory(string filename);
    }
}
