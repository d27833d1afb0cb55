/*
 * Registers closed generic extensibility controllers in Autofac for API action types found in the
 * assemblies of the server and Sashimi extensions. Each concrete, non-abstract, non-generic class
 * that implements IAsyncApiAction yields two registrations: a space-scoped controller and an
 * ExtensibilityController. Both are created fresh for each resolution. Sashimi assemblies also
 * wrap each IAccountDetailsEndpoint type in AccountDetailsEndpointWrapper and register a
 * space-scoped controller for the wrapper. The extension lists are read when the method is called,
 * so they must be filled before it runs.
 */
using System.Linq;
using System.Reflection;
using Autofac;
using Octopus.Core.Startup;
using CalvaDor.Extensibility;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public static class ContainerBuilderExtensionMethods
    {
        public static void RegisterExtensibilityControllers(this ContainerBuilder builder)
        {
            // Extensions are assemblies that typically contain extension actions
            var extensionAssemblies = ServerExtensibilityModule.Extensions.Select(@extension => @extension.GetType().Assembly);
            foreach (var assembly in extensionAssemblies)
            {
               RegisterExtensibilityControllers(builder, assembly);
            }
            var sashimiAssemblies = SashimiModule.Extensions.Select(@extension => @extension.GetType().Assembly);
            foreach (var sashimiAssembly in sashimiAssemblies)
            {
                RegisterExtensibilityControllers(builder, sashimiAssembly);
                // Sashimi assemblies get the general action registrations and also the
                // account-details endpoint controllers.
                RegisterSashimiSpecificControllers(builder, sashimiAssembly);
            }
        }

        static void RegisterSashimiSpecificControllers(ContainerBuilder builder, Assembly sashimiAssembly)
        {
            var accountDetailsEndpointTypes = sashimiAssembly.GetTypes()
                .Where(x => x.IsAssignableTo<IAccountDetailsEndpoint>())
                .ToList();

            foreach (var endpointType in accountDetailsEndpointTypes)
            {
                // The endpoint type closes the wrapper, and the wrapper then closes the
                // controller, e.g.
                // SpaceScopedExtensibilityController<AccountDetailsEndpointWrapper<E>> for an
                // endpoint type E.
                var endpointWrapperGenericType = typeof(AccountDetailsEndpointWrapper<>).MakeGenericType(endpointType);
                builder.RegisterType(typeof(SpaceScopedExtensibilityController<>).MakeGenericType(endpointWrapperGenericType)).InstancePerDependency();
            }
        }

        static void RegisterExtensibilityControllers(ContainerBuilder builder, Assembly assembly)
        {
            // Only concrete, non-generic classes are kept, so each one can serve directly as the
            // type argument that closes the controller types below.
            var asyncApiActions = assembly.GetTypes()
                .Where(x => x.IsAssignableTo<IAsyncApiAction>() && x.IsClass && !x.IsAbstract && !x.IsGenericType)
                .ToList();

            foreach (var asyncApiActionType in asyncApiActions)
            {
                // InstancePerDependency gives each resolution its own controller instance; the
                // same action type is registered under both controller shapes.
                builder.RegisterType(typeof(SpaceScopedExtensibilityController<>).MakeGenericType(asyncApiActionType)).InstancePerDependency();
                builder.RegisterType(typeof(ExtensibilityController<>).MakeGenericType(asyncApiActionType)).InstancePerDependency();
            }
        }
    }
}
