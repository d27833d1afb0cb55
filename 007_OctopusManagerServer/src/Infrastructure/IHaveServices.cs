/*
 * Exposes OctoService entries, each an executable path with an instance name.
 */
using System.Collections.Generic;

namespace Octopus.Manager.Server.Infrastructure
{
    public interface IHaveServices
    {
        IEnumerable<OctoService> Services { get; }
    }
}
