using System;
using System.Runtime.ExceptionServices;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Core.Infrastructure.DependencyInjection;

namespace CalvaDor.Web.Infrastructure.DependencyInjection;

/// <summary>
/// A factory for creating and resolving services from DI containers with an Octopus Request lifetime scope <see cref="MatchingScopeLifetimeTags.OctopusRequestScope"/>
/// This is used to provide a request lifetime into Owin and Web API. This lifetime directly maps <see cref="RequestLifetimeScopeAttribute"/> lifetime scope.
/// </summary>
public class OctopusRequestScopeFactory : IServiceScopeFactory
{
    readonly ILifetimeScope lifetimeScope;
    
    public OctopusRequestScopeFactory(ILifetimeScope lifetimeScope)
    {
        this.lifetimeScope = lifetimeScope;
    }

    /// <summary>
    /// Every scope is tagged OctopusRequestScope, so components registered per matching request
    /// scope resolve inside it.
    /// </summary>
    public IServiceScope CreateScope() => new OctopusServiceScope(lifetimeScope.BeginLifetimeScope(MatchingScopeLifetimeTags.OctopusRequestScope));

    /// <summary>
    /// OctopusRequestServiceScope This is copied from Microsoft.AspNetCore.Http.Features.RequestServicesFeature as we don't have an easy place to run the ASPNET DI in the OWIN pipeline, especially without creating a new request scope.
    /// </summary>
    class OctopusServiceScope : IServiceScope, IDisposable
    {
        readonly AutofacServiceProvider serviceProvider;
        /// <summary>
        /// Guards against disposing the provider twice when Dispose is called more than once.
        /// </summary>
        bool disposed;

        public OctopusServiceScope(ILifetimeScope lifetimeScope)
        {
            serviceProvider = new AutofacServiceProvider(lifetimeScope);
        }

        public IServiceProvider ServiceProvider => serviceProvider;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            if (!disposed)
            {

                if (disposing)
                {
                    // Disposing the provider ends the request lifetime scope and the components it
                    // owns.
                    serviceProvider.Dispose();
                }
                disposed = true;
            }
        }
    }
}
