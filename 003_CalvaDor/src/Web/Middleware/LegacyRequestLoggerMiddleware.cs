/*
 * When request logging is enabled, writes a start entry and a finish entry for each request to a
 * RequestLogger under the configured logs directory.
 */
using Microsoft.AspNetCore.Http;
using Octopus.Core.WebPortal;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Web.Middleware
{
    internal class LegacyRequestLoggerMiddleware
    {
        readonly RequestDelegate next;
        readonly Lazy<IWebConfigurationMemento> webConfiguration;
        private readonly Web.Infrastructure.Diagnostics.RequestLogger logger;
        private readonly IClock clock;

        public LegacyRequestLoggerMiddleware(
            RequestDelegate next,
            Lazy<IWebConfigurationMemento> webConfiguration,
            Lazy<ILoggingConfiguration> loggingConfiguration,
            IOctopusFileSystem fileSystem,
            IClock clock)
        {
            this.next = next;
            this.webConfiguration = webConfiguration;
            this.clock = clock;

            // The logging configuration is read here, in the constructor, so this logger keeps the
            // logs directory it had at construction.
            this.logger = new Web.Infrastructure.Diagnostics.RequestLogger(loggingConfiguration.Value.LogsDirectory, fileSystem, clock);
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // The enabled flag is read on every request rather than once, so a change to the
            // setting applies to later requests.
            if (webConfiguration.Value.RequestLoggingEnabled)
                logger.RequestStarted(context);
            try
            {
                await next(context);
            }
            finally
            {
                // This runs in finally, so the finish entry is written even when downstream
                // throws.
                if (webConfiguration.Value.RequestLoggingEnabled)
                    logger.RequestFinished(context);
            }
        }
    }
}
