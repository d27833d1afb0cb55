/*
 * Holds the Autofac lifetime scope tag string for long-running task scopes.
 */
using Autofac;
using Octopus.Core.Infrastructure.Caching;

namespace Octopus.Core.Infrastructure.UnitsOfWork
{
    public static class UnitOfWorkLifetimeTags
    {
        public static readonly string LongRunningTaskScope = "Long_Running_Task_Scope";
    }
}
