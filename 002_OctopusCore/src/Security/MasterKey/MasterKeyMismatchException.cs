/*
 * Controlled failure for a master key mismatch; the message-only constructor passes a null inner
 * exception.
 */
using System;
using Octopus.Shared;

namespace Octopus.Core.Security.MasterKey
{
    public class MasterKeyMismatchException : ControlledFailureException
    {
        public MasterKeyMismatchException(string message, Exception innerException) : base(message, innerException)
        {
        }
        public MasterKeyMismatchException(string message) : this(message, null)
        {
        }
    }
}
