/*
 * Adds the resolve-tracing middleware to every component registration's pipeline as that pipeline
 * is built.
 */
using Autofac;
using Autofac.Core;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;

namespace CalvaDor.Infrastructure.OpenTelemetry
{
    public class AutofacInstrumentationModule : Module
    {
        protected override void AttachToComponentRegistration(IComponentRegistryBuilder componentRegistry, IComponentRegistration registration)
        {
            registration.PipelineBuilding += (sender, pipeline) =>
            {
                // Each pipeline gets a fresh middleware instance, placed at the start of the
                // Decoration phase the middleware declares.
                pipeline.Use(new AutofacInstrumentationMiddleware(), MiddlewareInsertionMode.StartOfPhase);
            };
        }
    }
}
