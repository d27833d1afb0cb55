/*
 * Thrown when a release cannot be created, such as when no version can be determined.
 */
using System;

namespace CalvaDor.Orchestration.ReleaseCreation
{
    public class ReleaseCreationFailedException : Exception
    {
        public ReleaseCreationFailedException(string message) : base(message)
        {
        }
    }
}
