/*
 * Exception type that only passes its message to the base Exception constructor.
 */
using System;

namespace CalvaDor.Orchestration.ReleaseCreation
{
    public class DuplicateReleaseVersionException : Exception
    {
        public DuplicateReleaseVersionException(string message) : base(message)
        {
        }
    }
}
