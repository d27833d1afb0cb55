/*
 * Raised for a package ID that is not valid; the message quotes the ID and adds the reference that
 * OctoLink.Create builds for 'PackageIds'.
 */
using System;
using Octopus.Shared.Links;

namespace Octopus.Core.Packages.Extraction
{
    public class InvalidPackageIdException : Exception
    {
        public InvalidPackageIdException(string invalidPackageId) : base(string.Format(
            "'{0}' does not contain a valid package ID. See {1} for more information.", invalidPackageId,
            OctoLink.Create("PackageIds")))
        {
        }
    }
}
