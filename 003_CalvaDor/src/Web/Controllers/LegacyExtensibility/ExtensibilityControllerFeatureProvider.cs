/*
 * Adds one closed controller type to MVC's controller feature for each endpoint registration.
 * Space-scoped registrations get SpaceScopedExtensibilityController<>, global ones get
 * ExtensibilityController<>, and null entries or other categories are skipped. The application
 * parts are ignored, so these controllers come only from registrations.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public class ExtensibilityControllerFeatureProvider : IApplicationFeatureProvider<ControllerFeature>
    {
        readonly IEnumerable<RegistersEndpoints> registrations;

        public ExtensibilityControllerFeatureProvider(IEnumerable<RegistersEndpoints> registrations)
        {
            this.registrations = registrations;
        }

        public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
        {
            foreach (var registration in registrations.SelectMany(reg => reg.Registrations))
            {
                if (registration == null)
                    continue;

                switch (registration.Category)
                {
                    case RouteCategory.SpaceScoped:
                        feature.Controllers.Add(typeof(SpaceScopedExtensibilityController<>).MakeGenericType(registration.ActionType).GetTypeInfo());
                        continue;
                    case RouteCategory.Global:
                        // ActionType must implement IAsyncApiAction, or MakeGenericType throws
                        // ArgumentException while controllers are being discovered.
                        feature.Controllers.Add(typeof(ExtensibilityController<>).MakeGenericType(registration.ActionType).GetTypeInfo());
                        continue;
                    default:
                        continue;
                }
            }
        }
    }
}
