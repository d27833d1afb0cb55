/*
 * Exception type that adds nothing to Exception beyond a constructor taking message text.
 */
using System;

namespace Octopus.Core.Features.Packages.ReleaseCreation
{
    public class DuplicateReleaseVersionException : Exception
    {
        public DuplicateReleaseVersionException(string message) : base(message)
        {
        }
    }
}
