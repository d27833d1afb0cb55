/*
 * An exception carrying only a message about a Docker registry error.
 */
using System;

namespace Octopus.Core.Packages.Docker;

public class DockerRegistryException : Exception
{
    public DockerRegistryException(string message) : base(message)
    {
    }
}
