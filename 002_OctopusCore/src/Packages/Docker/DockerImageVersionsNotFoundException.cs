/*
 * A bare exception type that carries no message or data.
 */
using System;

namespace Octopus.Core.Packages.Docker
{
    public class DockerImageVersionsNotFoundException : Exception
    {
        public DockerImageVersionsNotFoundException()
        {
        }
    }
}
