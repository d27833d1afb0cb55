/*
 * Autofac module that builds the list of extension modules once, in its static constructor, and on
 * Load registers them along with what their assemblies contain. Load registers each extension
 * module, then scans the extensions' assemblies for action handlers and endpoint registrars. After
 * that it adds the ITSM, ServiceNow, Jira Service Management and approvals modules, and registers
 * this assembly's extension API implementations. Feature toggles are read only when the static
 * constructor runs, so a toggle that changes later has no effect on Extensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Principal;
using Autofac;
using Autofac.Core;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Orchestration;
using Octopus.Core.Security;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Authentication.Ldap;
using CalvaDor.Extensibility.Authentication.UsernamePassword;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api.Actions;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Extensibility.ITSM.Core;
using CalvaDor.Extensibility.ServiceNowIntegration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Grpc;
using OctoVisibilityAttribute = CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api.OctoVisibilityAttribute;

namespace CalvaDor.Extensibility
{
    public class ServerExtensibilityModule : Autofac.Module
    {
        /// <summary>
        /// Assigned once in the static constructor and shared by every instance of the module.
        /// </summary>
        public static readonly IModule[] Extensions;

        static ServerExtensibilityModule()
        {
            // Directory services and LDAP are always in the list and get their toggle value as a
            // constructor argument; the toggle decides their behaviour, not whether they are
            // registered.
            var extensions = new List<IModule>()
            {
                new Extensibility.IssueTracker.AzureDevOps.AzureDevOpsIssueTrackerExtension(),
                new Extensibility.JiraIntegration.JiraIntegrationExtension(),
                new Authentication.DirectoryServices.DirectoryServicesExtension(
                    CalvaDor.Orchestration.AuthenticationFeatureToggles.IsDirectoryServicesEnabled()),
                new Authentication.Guest.GuestExtension(),
                new Authentication.Ldap.LdapExtension(
                    CalvaDor.Orchestration.AuthenticationFeatureToggles.IsLdapEnabled()),
                new Authentication.AzureAD.AzureADExtension(),
                new Authentication.GoogleApps.GoogleAppsExtension(),
                new Authentication.OctopusID.OctopusIDExtension(),
                new Authentication.OpenIDConnect.Common.OpenIDConnectExtension(),
                new Authentication.Okta.OktaExtension(),
                new Authentication.UsernamePassword.UsernamePasswordExtension(),
            };

            // Generic OIDC is the only extension whose presence depends on a toggle; when it is
            // off, the module is absent altogether.
            if (new Authentication.GenericOidc.GenericOidcFeatureToggle().IsEnabled)
                extensions.Add(new Authentication.GenericOidc.GenericOidcExtension());

            // The list is frozen into the public array; later changes to the local list would not
            // show.
            Extensions = extensions.ToArray();
        }

        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Each extension is registered as a child module in list order, before the assembly
            // scans below.
            foreach (var extension in Extensions)
            {
                builder.RegisterModule(extension);
            }

            // A set, so several extensions in one assembly cause that assembly to be scanned only
            // once. The scans below see only these assemblies; handlers and registrars elsewhere
            // are not picked up here. The server's own assembly, which holds the extensions'
            // stand-ins, is left out: DeploymentModule and LegacyApiExtensibilityModule register
            // its handlers and registrars.
            var extensionAssemblies =
                Extensions.Select(e => e.GetType().Assembly).Where(a => a != ThisAssembly).ToHashSet();

            // Both scans use the same set, which includes only the assemblies of the extension
            // types.
            RegisterActionHandlers(builder, extensionAssemblies);
            RegisterExtensionEndpointFromAssemblies(builder, extensionAssemblies);
            builder.RegisterModule<ItsmCoreModule>();
            builder.RegisterModule<ServiceNowIntegrationModule>();
            builder.RegisterModule<JiraServiceManagementIntegration.JiraServiceManagementIntegrationModule>();
            builder.RegisterModule<OctopusApprovals.OctopusApprovalsModule>();

            // This scan is the opposite of the ones above: it keeps only ThisAssembly's types. For
            // example, JiraServiceDeskApiService is registered as IJiraServiceDeskApiService and
            // IExtensionApiImplementation, with a new instance for each resolve.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository
                    .Where(t => t.Assembly == ThisAssembly && t.IsAssignableTo<ApiImplementations.IExtensionApiImplementation>()).ToArray())
                .AsImplementedInterfaces()
                .InstancePerDependency();
        }

        static void RegisterActionHandlers(ContainerBuilder builder,
            IReadOnlySet<Assembly> assemblies)
        {
            // NonAbstractOctopusTypes is filtered to the given assemblies, so a handler type in
            // any other assembly is skipped.
            var actionHandlerTypes =
                AppDomainScanner.NonAbstractOctopusTypes.Where(t =>
                    assemblies.Contains(t.Assembly) && t.IsAssignableTo<IActionHandler>());

            foreach (var handler in actionHandlerTypes)
            {
                // Each handler type closes the open adapter; a handler H becomes
                // DeploymentActionDefinitionAdapter<H>, registered as IDeploymentActionDefinition.
                // With several handlers there are several registrations, and resolving an
                // enumerable of the interface returns one adapter per handler.
                builder.RegisterType(typeof(DeploymentActionDefinitionAdapter<>).MakeGenericType(handler))
                    .As<IDeploymentActionDefinition>()
                    .InstancePerDependency();
            }
        }

        static void RegisterExtensionEndpointFromAssemblies(ContainerBuilder builder,
            IReadOnlySet<Assembly> assemblies)
        {
            // Picks every non-abstract type in the given assemblies that can be assigned to
            // RegistersEndpoints.
            var types = AppDomainScanner.NonAbstractOctopusTypes.Where(t =>
                assemblies.Contains(t.Assembly) && t.IsAssignableTo<RegistersEndpoints>());
            // AsSelf lets a registrar be resolved by its concrete type as well;
            // InstancePerLifetimeScope gives one instance per scope to both kinds of lookup.
            builder.RegisterTypes(types.ToArray()).As<RegistersEndpoints>().AsSelf().InstancePerLifetimeScope();
        }
    }
}
