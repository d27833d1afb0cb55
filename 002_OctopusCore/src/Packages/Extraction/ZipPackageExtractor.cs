/*
 * Extracts zip packages entry by entry into a directory; identification and indexing come from the
 * base class's file-name parsing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;
using Octopus.Shared.Util;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Readers.Zip;

namespace Octopus.Core.Packages.Extraction
{
    public class ZipPackageExtractor : SimplePackageExtractor
    {
        public ZipPackageExtractor(IOctopusFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string[] SupportedExtensions => new[]
        {
            ".zip"
        };


        /// <summary>
        /// Opens the file for reading and delegates to the stream overload; the stream stays open
        /// until extraction finishes and is then disposed.
        /// </summary>
        public override async Task<int> Install(string packageFile, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken)
        {
            await using var packageStream = new FileStream(packageFile, FileMode.Open, FileAccess.Read);
            return await Install(packageStream, directory, log, suppressNestedScriptWarning, cancellationToken);
        }

        /// <summary>
        /// Entries are read in archive order, with a cancellation check before each one.
        /// ProcessEvent counts file entries and may warn about nested scripts before the entry is
        /// written; the entry keeps its folder path and overwrites existing files. Returns the
        /// number of file entries.
        /// </summary>
        public override async Task<int> Install(Stream packageStream, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken)
        {
            var filesExtracted = 0;
            await using var reader = await ZipReader.OpenAsyncReader(packageStream, cancellationToken: cancellationToken);
            while (await reader.MoveToNextEntryAsync(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                ProcessEvent(ref filesExtracted, reader.Entry.Key, reader.Entry.IsDirectory, suppressNestedScriptWarning, log);
                await reader.WriteEntryToDirectoryAsync(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true },
                    cancellationToken);
            }

            return filesExtracted;
        }

        protected virtual Stream GetCompressionStream(Stream stream)
            => stream;
    }
}
