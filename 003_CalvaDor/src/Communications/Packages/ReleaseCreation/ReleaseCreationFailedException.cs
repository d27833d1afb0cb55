/*
 * Exception with only a message, thrown when a release cannot be created.
 */
using System;

namespace CalvaDor.Communications.Packages.ReleaseCreation
{
    public class ReleaseCreationFailedException : Exception
    {
        public ReleaseCreationFailedException(string message) : base(message)
        {
            
        }
    }
}
