/*
 * Defines a domain exception for conflicts that carries a message and, optionally, the exception
 * that caused it.
 */
using System;

namespace Octopus.Core.Model.Exceptions
{
    public class ConflictException : DomainException
    {
        public ConflictException(string message)
            : base(message)
        {
        }

        public ConflictException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
