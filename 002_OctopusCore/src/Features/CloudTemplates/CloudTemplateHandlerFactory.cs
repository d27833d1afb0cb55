/*
 * Picks the template handler for a provider id and template text. It asks every injected handler
 * whether it accepts the pair and keeps those that do. It returns the first match in list order,
 * or null when none match, and logs a warning when more than one qualifies.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CloudTemplates;
using Serilog;

namespace Octopus.Core.Features.CloudTemplates
{
    public class CloudTemplateHandlerFactory : ICloudTemplateHandlerFactory
    {
        private readonly IReadOnlyList<ICloudTemplateHandler> templateHandlers;
        private readonly Serilog.ILogger logger;

        public CloudTemplateHandlerFactory(IReadOnlyList<ICloudTemplateHandler> templateHandlers, Serilog.ILogger logger)
        {
            this.templateHandlers = templateHandlers;
            this.logger = logger;
        }
        
        /// <summary>
        /// The whole list is materialised so the matches can be counted before choosing one. If two
        /// handlers accept a template, the earlier one in the injected list wins and the later one
        /// is only named as ignored in the log warning.
        /// </summary>
        public ICloudTemplateHandler? GetHandler(string providerId, string template)
        {
            var candidates = templateHandlers.Where(x => x.CanHandleTemplate(providerId, template)).ToList();
            if (candidates.Count > 1)
            {
                logger.Warning("Found multiple handlers for {ProviderId} template format, only using {HandlerName}", providerId, candidates.First().GetType().Name);
            }
            
            return candidates.FirstOrDefault();
        }
    }
}
