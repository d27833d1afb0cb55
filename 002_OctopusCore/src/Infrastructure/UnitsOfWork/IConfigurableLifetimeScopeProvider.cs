/*
 * Lifetime scope provider that accepts extra Autofac registrations; WithAdditionalConfiguration
 * returns a provider, so calls can be chained.
 */
using System;
using Autofac;

namespace Octopus.Core.Infrastructure.UnitsOfWork
{
    public interface IConfigurableLifetimeScopeProvider : ILifetimeScopeProvider
    {
        IConfigurableLifetimeScopeProvider WithAdditionalConfiguration(Action<ContainerBuilder> configuration);
    }
}
