/*
 * Registers the OCL serialization services with Autofac: the document service, the handler, tiny
 * type conversion, the scanned OCL transforms and file handlers, the hydrators, the converters,
 * and a serializer built through OclSerializerFactory. Transforms are found by scanning for
 * non-abstract types that implement a closed IOclTransform<>. That scan is how OclHandler's
 * Lazy<IOclTransform<T>> parameters get filled, and each transform is then wrapped by the
 * id-to-slug decorator.
 */
using System.Linq;
using Autofac;
using Autofac.Features.Decorators;
using Autofac.Features.Scanning;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Modules;
using Octopus.Core.Persistence;
using Octopus.Core.Serialization.Ocl.Documents;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Core.Serialization.Ocl.TinyTypeConversion;
using Octopus.Core.Serialization.Ocl.Transformation;
using Octopus.Core.Serialization.Ocl.Transformation.Transforms;
using Octopus.Core.Serialization.Ocl.Transformation.Transforms.Decorators;
using Octopus.Ocl;

namespace Octopus.Core.Serialization.Ocl
{
    public class OclModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<NameAsIdProvider>().As<IDocumentIdProvider>();
            builder.RegisterType<GitOclDocumentService>().As<IGitOclDocumentService>().InstancePerLifetimeScopeOnly();
            builder.RegisterType<OclHandler>().As<IOclHandler>().InstancePerLifetimeScopeOnly();
            builder.RegisterType<TinyTypeConverter>().As<ITinyTypeConverter>().InstancePerLifetimeScope();
            builder.RegisterType<TinyTypeConversionStrategyProvider>().As<ITinyTypeConversionStrategyProvider>().InstancePerLifetimeScope();
            // Each matching class is registered as every closed IOclTransform<T> it implements, so
            // adding a transform class needs no change here.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository.Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IOclTransform<>)))).AsClosedTypesOf(typeof(IOclTransform<>))
                .InstancePerLifetimeScopeOnly();
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository.Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IOclFileHandler<,>)))).AsClosedTypesOf(typeof(IOclFileHandler<,>)).InstancePerLifetimeScopeOnly();
            builder.RegisterType<OclFileHandlers>().As<IOclFileHandlers>().InstancePerLifetimeScopeOnly();
            // Autofac wraps each resolved IOclTransform<T> in IdToSlugOclTransformDecorator<T>, so
            // OclHandler receives the decorator rather than the scanned class itself.
            builder.RegisterGenericDecorator(typeof(IdToSlugOclTransformDecorator<>), typeof(IOclTransform<>));
            builder.RegisterType<StepsHydrator>().As<IStepsHydrator>().InstancePerLifetimeScopeOnly();
            builder.RegisterType<SensitiveParameterHydrator>().As<ISensitiveParameterHydrator>().InstancePerLifetimeScopeOnly();
            // Converters are registered as their own concrete types because OclSerializerFactory
            // asks for them by class. This scan uses NonAbstractOctopusTypes rather than the
            // repository-limited list used for transforms and file handlers.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IOclConverter>()))
                .AsSelf().InstancePerLifetimeScopeOnly();
            builder.RegisterType<StepPackageInputsConverter>().AsSelf();

            builder
                .RegisterType<OclSerializerFactory>()
                .InstancePerLifetimeScopeOnly()
                .AsSelf();

            // IOclSerializer is resolved by asking the factory to create one, so consumers get a
            // serializer configured with the factory's converter list.
            builder
                .Register(c => c.Resolve<OclSerializerFactory>().Create())
                .As<IOclSerializer>()
                .InstancePerLifetimeScopeOnly();
        }
    }
}
