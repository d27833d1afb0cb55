/*
 * Contract supplying this installation's identifier as a Guid.
 */
using System;

namespace Octopus.Core.Features.Licensing
{
    public interface IInstallationIdProvider
    {
        Guid GetInstallationId();
    }
}
