/*
 * ILoggerFactory decorator for Entity Framework: each logger it creates is the inner factory's
 * logger wrapped in EntityFrameworkLoggerWrapper, while provider registration and disposal pass
 * straight through.
 */
using Microsoft.Extensions.Logging;

namespace Octopus.Core.Persistence.Database.EntityFramework
{
    public sealed class EntityFrameworkLoggerFactoryWrapper : ILoggerFactory
    {
        readonly ILoggerFactory loggerFactory;

        public EntityFrameworkLoggerFactoryWrapper(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new EntityFrameworkLoggerWrapper(loggerFactory.CreateLogger(categoryName));
        }

        public void AddProvider(ILoggerProvider provider)
        {
            loggerFactory.AddProvider(provider);
        }

        /// <summary>
        /// Disposing this wrapper disposes the inner factory as well.
        /// </summary>
        public void Dispose()
        {
            loggerFactory.Dispose();
        }
    }
}
