/*
 * Supplies the Guid identifying this installation.
 */
using System;

namespace CalvaDor.Licensing
{
    public interface IInstallationIdProvider
    {
        Guid GetInstallationId();
    }
}
