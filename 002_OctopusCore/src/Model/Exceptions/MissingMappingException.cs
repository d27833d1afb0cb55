/*
 * Reports a missing mapping as an ArgumentException rather than a DomainException, so only
 * argument-error handlers catch it.
 */
using System;

namespace Octopus.Core.Model.Exceptions
{
    public class MissingMappingException : ArgumentException
    {
        public MissingMappingException()
        {
        }

        public MissingMappingException(string message) : base(message)
        {
        }

        public MissingMappingException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
