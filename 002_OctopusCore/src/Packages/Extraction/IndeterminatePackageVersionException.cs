/*
 * Exception raised when a package file name yields no SemVer 2 version. The message names the file
 * and appends its extension to both sample names, so 'Foo.zip' produces examples ending in '.zip'.
 */
using System.IO;

namespace Octopus.Core.Packages.Extraction
{
    public class IndeterminatePackageVersionException : FileFormatException
    {
        public IndeterminatePackageVersionException(string filePath) : base(string.Format(
            "The package version for {0} cannot be determined. " +
            "Octopus supports packages versioned with SemVer 2 compliant versions, like 'MyPackage.3.5.1{1}' or a more complex example like 'MyPackage.3.5.1-beta.2+Branch.master.Sha.d2ad38f7f19a6671db3765728273ea1c87457187{1}'. " +
            "See http://semver.org/spec/v2.0.0.html for more information.", Path.GetFileName(filePath),
            Path.GetExtension(filePath)))
        {
        }
    }
}
