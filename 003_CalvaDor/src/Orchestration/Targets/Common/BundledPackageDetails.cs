/*
 * Describes a bundled package: its type, name, executable, subfolder, optional generic fallback
 * and parent, plus a settable platform. The platform feeds FullPackageName, which names the
 * package in service and status messages. It also feeds GetPackageFolderName, which builds the
 * relative folder where the package is expected on a target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Orchestration.Targets.Common
{
    public class BundledPackageDetails
    {
        public BundledPackageDetails(PackageType packageType, string packageName, string executable, string packageSubFolder, BundledPackageDetails genericVersion = null, BundledPackageDetails parentPackage = null)
        {
            EnsureThat.EnsureArg.IsNotNull(packageName, nameof(packageName));
            EnsureThat.EnsureArg.IsNotNull(executable, nameof(executable));
            EnsureThat.EnsureArg.IsNotNull(packageSubFolder, nameof(packageSubFolder));
            
            // A generic fallback is accepted only on a platform-specific .NET package, and the
            // fallback must itself be plain or generic .NET; any other pairing fails this check.
            EnsureThat.EnsureArg.IsTrue((genericVersion == null || 
                                         ((genericVersion.PackageType == PackageType.DOTNet || genericVersion.PackageType == PackageType.DOTNet2Generic) 
                                          && packageType == PackageType.DOTNet2PlatformSpecific )));
            PackageType = packageType;
            PackageName = packageName;
            PackageSubFolder = packageSubFolder;
            Executable = executable;
            GenericVersion = genericVersion;
            ParentPackage = parentPackage;
        }

        public PackageType PackageType { get; private set; }
        public string PackageName { get; set; }
        /// <summary>
        /// Example: PackageName "Calamari" with Platform "win-x64" gives "Calamari.win-x64"; a null
        /// or empty platform gives just "Calamari".
        /// </summary>
        public string FullPackageName => PackageName + (string.IsNullOrEmpty(Platform) ? "" : "." + Platform);
        public string PackageSubFolder { get; private set; }
        public string Executable { get; private set; }
        public string Platform { get; set; }
        public BundledPackageDetails GenericVersion { get; private set; }
        /// <summary>
        /// Prefix match, so "Calamari.Cloud" counts as well.
        /// </summary>
        public bool IsCalamari => PackageName.StartsWith("Calamari");
        public BundledPackageDetails ParentPackage { get; private set; }

        public string GetPackageFolderName(char endChar)
        {
            var folders = new List<string>
            {
                PackageSubFolder,
                Platform
            };

            

            // Empty parts are dropped and each kept part is followed by endChar, so the result is
            // either empty or ends with the separator. Example: subfolder "Cloud", no platform and
            // '\\' give "Cloud\\"; both parts empty give "".
            return folders.Where(path => !string.IsNullOrEmpty(path))
                .Aggregate(string.Empty, (result, path) => result + path + endChar);
        }
    }
}
