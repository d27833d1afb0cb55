/*
 * An Autofac module that wires up the legacy extensibility pieces. It registers the feature
 * provider and the model provider that let MVC discover and route the generated controllers. It
 * also registers the account-details registration source and the open generic wrapper that those
 * registrations name as their action type.
 */
using Autofac;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Web.Middleware.ActionFilters;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public class LegacyApiExtensibilityModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<ExtensibilityControllerFeatureProvider>()
                   .AsSelf()
                   .As<IApplicationFeatureProvider<ControllerFeature>>()
                   .InstancePerDependency();
            
            builder.RegisterType<ExtensibilityApplicationModelProvider>()
                   .AsSelf()
                   .As<IApplicationModelProvider>()
                   .InstancePerDependency();
            
            // Registered as RegistersEndpoints, so it is included in the
            // IEnumerable<RegistersEndpoints> injected into the providers and controllers.
            builder.RegisterType<RegisterAccountDetailsEndpoints>()
                   .As<RegistersEndpoints>()
                   .InstancePerLifetimeScope();
            
            // The open generic registration lets AccountDetailsEndpointWrapper<X> be resolved for
            // each endpoint type that RegisterAccountDetailsEndpoints closes it over.
            builder.RegisterGeneric(typeof(AccountDetailsEndpointWrapper<>))
                   .InstancePerLifetimeScope();
        }
    }
}
