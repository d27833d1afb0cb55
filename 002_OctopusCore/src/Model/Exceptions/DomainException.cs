/*
 * Base exception for domain errors that adds nothing to Exception; several of the exceptions
 * alongside it derive from it.
 */
using System;

namespace Octopus.Core.Model.Exceptions
{
    public class DomainException : Exception
    {
        public DomainException()
        {}

        public DomainException(string message) : base(message)
        {}

        public DomainException(string message, Exception inner) : base(message, inner)
        {}
    }
}
