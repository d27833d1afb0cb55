/*
 * Supplies the server's installation date as a date-time with offset.
 */
using System;

namespace Octopus.Core.Features.Licensing
{
    public interface ICalvaDorInstallationDate
    {
        DateTimeOffset GetServerInstallationDate();
    }
}
