/*
 * Rejects a package whose extension no extractor supports; the message shows only the file name,
 * without its directory.
 */
using System.IO;

namespace Octopus.Core.Packages.Extraction
{
    public class InvalidPackageExtensionException : FileFormatException
    {
        public InvalidPackageExtensionException(string filePath) : base("Package " + Path.GetFileName(filePath) + " has an unsupported file extension")
        {
        }
    }
}
