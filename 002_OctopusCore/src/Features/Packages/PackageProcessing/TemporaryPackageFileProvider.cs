/*
 * Copies an incoming package stream into a freshly named temporary file and returns a
 * TemporaryFileHandle for it. Path-length failures are turned into OctopusPathTooLongException.
 */
using Octopus.Core.Infrastructure;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Packages.PackageProcessing
{
    public class TemporaryPackageFileProvider
    {
        readonly IOctopusFileSystem fileSystem;
        readonly TemporaryFileHandle.Factory temporaryFileHandleFactory;
        static readonly string Prefix = "pkgpush-";

        public TemporaryPackageFileProvider(
            IOctopusFileSystem fileSystem,
            TemporaryFileHandle.Factory temporaryFileHandleFactory)
        {
            this.fileSystem = fileSystem;
            this.temporaryFileHandleFactory = temporaryFileHandleFactory;
        }

        public TemporaryFileHandle Create(string fileName, Func<Stream> getInputStream)
        {
            // A name that already has any extension is kept as is. For example, 'package' becomes
            // 'package.nupkg', but 'MyApp.1.0.0' counts as having the extension '.0' and is left
            // unchanged.
            if (!Path.HasExtension(fileName))
                fileName += ".nupkg";

            // Each upload gets its own folder made of the prefix plus eight random characters,
            // giving a relative name such as pkgpush-ab12cd34/package.nupkg.
            var randomName = Path.Combine(
                Prefix + RandomStringGenerator.Generate(8),
                fileName);

            try
            {
                // Both using declarations close their streams as the method returns, after the
                // copy has finished. The input stream is opened and disposed entirely inside this
                // method.
                using var temporaryFileStream = fileSystem.CreateTemporaryFile(randomName, out var temporaryFilePath);
                using (var inputStream = getInputStream())
                {
                    inputStream.CopyTo(temporaryFileStream);
                    return temporaryFileHandleFactory(temporaryFilePath);
                }
            }
            catch (PathTooLongException)
            {
                // PathTooLongException derives from IOException, so this catch must stay before
                // the IOException one.
                throw new OctopusPathTooLongException();
            }
            catch (IOException pathExceptionException)
            {
                // Only an IOException with this HResult is mapped to the path-too-long exception.
                // Any other is rethrown unchanged by throw, keeping its stack trace.
                if (pathExceptionException.HResult == -2147024773)
                    throw new OctopusPathTooLongException();

                throw;
            }
        }
    }
}
