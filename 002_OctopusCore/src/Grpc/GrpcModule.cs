/*
 * Registers gRPC connection tracking, the generic stream connection managers and the client cache
 * with Autofac, each as one shared instance per root lifetime scope.
 */
using Autofac;
using Octopus.Core.Extensions;
using Octopus.Core.Grpc.Authentication;
using Octopus.Core.Grpc.Stream;

namespace Octopus.Core.Grpc;

public class GrpcModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<GrpcConnectionManagerTracker>().InstancePerRootLifetimeScope();

        // Open generic registration: any closed IStreamConnectionManager<X,Y> resolves to
        // StreamConnectionManager<X,Y>, one instance per distinct type pair.
        builder.RegisterGeneric(typeof(StreamConnectionManager<,>)).As(typeof(IStreamConnectionManager<,>)).InstancePerRootLifetimeScope();
        builder.RegisterGeneric(typeof(UnaryStreamConnectionManager<,>)).As(typeof(IUnaryStreamConnectionManager<,>)).InstancePerRootLifetimeScope();
        builder.RegisterType<GrpcClientCache>().As<IGrpcClientCache>().InstancePerRootLifetimeScope();
    }
}
