/*
 * An exception holding only a message, which PackageEvaluator catches and logs as a warning.
 */
using System;

namespace CalvaDor.Communications.Packages.ReleaseCreation
{
    public class DuplicateReleaseVersionException : Exception {
        public DuplicateReleaseVersionException(string message) : base(message) {
            
        }
    }
}
