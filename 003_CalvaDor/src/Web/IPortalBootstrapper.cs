/*
 * Extends Nancy's bootstrapper with disposal, plus a settable web server state and a settable
 * status message.
 */
using System;
using Nancy.Bootstrapper;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web
{
    public interface IPortalBootstrapper : INancyBootstrapper, IDisposable
    {
        OctopusWebServerState State { get; set; }
        string StatusMessage { get; set; }
    }
}
