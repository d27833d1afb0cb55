/*
 * Defines an exception for misconfigured dependencies; it derives from Exception directly, so
 * handlers that catch DomainException will not catch it.
 */
using System;

namespace Octopus.Core.Model.Exceptions;

public class DependencyMisconfigurationException : Exception
{
    public DependencyMisconfigurationException()
    {
    }

    public DependencyMisconfigurationException(string message)
        : base(message)
    {
    }

    public DependencyMisconfigurationException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
