/*
 * Registers the three partition-definition factories with Autofac, each keyed by a RouteScoping
 * value, so resolving ISpacePartitionsDefinitionFactory by key gives the Space, Mixed or System
 * strategy for a route.
 */
#nullable enable
using Autofac;
using Octopus.Core.Infrastructure.Spaces;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public class SpaceRoutingModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SpaceScopedRequestSpacePartitionsDefinitionFactory>().Keyed<ISpacePartitionsDefinitionFactory>(RouteScoping.Space);
            builder.RegisterType<MixedScopedRequestSpacePartitionsDefinitionFactory>().Keyed<ISpacePartitionsDefinitionFactory>(RouteScoping.Mixed);
            builder.RegisterType<SystemRequestSpacePartitionsDefinitionFactory>().Keyed<ISpacePartitionsDefinitionFactory>(RouteScoping.System);
        }
    }
}
