/*
 * Downloads one exact NuGet package version from a feed into a local cache directory and reports
 * its file path and size. Fetch finds the package on the feed and passes it to AttemptFetch,
 * retrying on InvalidDataException. AttemptFetch downloads remote feed packages over HTTP with a
 * hash check and adds other packages directly, both into a LocalPackageRepository rooted at the
 * cache. Fetch then looks the cached copy up again, refuses packages with dependencies, and builds
 * the result from the file on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using NuGet;

namespace CalvaDor.Tasks.Deploy
{
    public class PackageFetcher : IPackageFetcher
    {
        /// <summary>
        /// Retries cover only InvalidDataException, one second apart, and any other exception
        /// escapes on the first attempt.
        /// </summary>
        const int NumberOfTimesToAttemptToDownloadPackage = 5;

        readonly ILog log;
        readonly string cacheDirectory;

        public PackageFetcher(ILog log, string cacheDirectory)
        {
            this.log = log;
            this.cacheDirectory = cacheDirectory;
        }

        public FetchedPackage Fetch(string feed, string packageId, string version)
        {
            log.InfoFormat("Downloading NuGet package {0} {1} from feed: '{2}'", packageId, version, feed);
            var repository = PackageRepositoryFactory.Default.CreateRepository(feed);
            // Both filters use a VersionSpec built from one Version, so only that exact version
            // matches. The string must parse as System.Version, such as "1.2.3", or the
            // constructor throws before the feed is queried.
            var package = repository.FindPackages(packageId, new VersionSpec(new Version(version))).FindByVersion(new VersionSpec(new Version(version))).FirstOrDefault();
            if (package == null)
            {
                throw new Exception(string.Format("Could not find package {0} {1} in feed: '{2}'", packageId, version, feed));
            }
            
            log.DebugFormat("Found package {0} {1}", package.Id, package.Version);

            var fileSystem = new PhysicalFileSystem(cacheDirectory);
            // Side-by-side paths put each package in a folder named by its id and version, so
            // several versions can share the cache.
            var pathResolver = new DefaultPackagePathResolver(fileSystem, true);
            var localRepository = new LocalPackageRepository(pathResolver, fileSystem);

            var success = false;

            // If every attempt fails, the five one-second sleeps add about five seconds before the
            // loop gives up.
            for (int attempt = 1; attempt <= NumberOfTimesToAttemptToDownloadPackage; attempt++)
            {
                log.DebugFormat("Downloading package (attempt {0} of {1})", attempt, NumberOfTimesToAttemptToDownloadPackage);
                try
                {
                    AttemptFetch(localRepository, package);
                    success = true;
                    // Success!
                    break;
                }
                catch (InvalidDataException e)
                {
                    log.Error("Unable to download package", e);
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    // Attempt again...
                }
            }

            // Running out of attempts only logs an error, and the method still goes on to look the
            // package up in the cache.
            if (!success)
            {
                log.Error("The package could not be fetched. Please see above errors for details. If you are getting a package verification error, try switching to a Windows File Share package repository to see if that helps.");
            }

            var downloaded = localRepository.FindPackage(package.Id, package.Version);
            var fullPath = Path.Combine(cacheDirectory, pathResolver.GetPackageDirectory(downloaded), pathResolver.GetPackageFileName(downloaded));

            // Dependencies are checked only after the download, so a refused package stays in the
            // cache.
            var dependenciesCount = downloaded.Dependencies.Count();
            if (dependenciesCount > 0)
            {
                throw new Exception(string.Format("NuGet packages with dependencies are not currently supported. The package '{0} {1}' appears to have dependencies.", packageId, version));
            }
            
            // The id and version come from the caller's arguments, and the size comes from the
            // file now on disk.
            return new FetchedPackage(packageId, version, fullPath, new FileInfo(fullPath).Length);
        }

        void AttemptFetch(IPackageRepository repository, IPackage package)
        {
            // Packages from a remote OData feed arrive as DataServicePackage and need an HTTP
            // download, while any other kind is added to the cache directly.
            var webPackage = package as DataServicePackage;
            if (webPackage != null)
            {
                AttemptFetchWebPackage(repository, webPackage);
            }
            else
            {
                AttemptFetchLocalPackage(repository, package);
            }
        }

        void AttemptFetchLocalPackage(IPackageRepository repository, IPackage package)
        {
            repository.AddPackage(package);
            log.DebugFormat("Completed download of NuGet package {0} {1}", package.Id, package.Version);
        }

        void AttemptFetchWebPackage(IPackageRepository repository, DataServicePackage package)
        {
            log.DebugFormat("Package {0} is a web package. Downloading from {1}", package.Id, package.DownloadUrl);
            var downloader = new PackageDownloader(new ZipPackageFactory(), new CryptoHashProvider());
            // The feed's base64 PackageHash is decoded and passed in so the downloader can check
            // the bytes it receives.
            downloader.DownloadPackage(new HttpClient(package.DownloadUrl), Convert.FromBase64String(package.PackageHash), package);
            repository.AddPackage(package);
            log.DebugFormat("Completed download of NuGet package {0} {1}", package.Id, package.Version);
        }
    }
}
