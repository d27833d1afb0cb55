/*
 * Builds an Autofac ILifetimeScope.
 */
using Autofac;

namespace Octopus.Core.Infrastructure.UnitsOfWork
{
    public interface ILifetimeScopeProvider
    {
        ILifetimeScope Build();
    }
}
