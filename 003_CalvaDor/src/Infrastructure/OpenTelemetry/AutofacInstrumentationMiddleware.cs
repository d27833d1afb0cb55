/*
 * Wraps each Autofac resolve in an Internal activity tagged with the requested service and the
 * concrete type being built.
 */
using System.Diagnostics;
using Autofac.Core.Resolving.Pipeline;
using Octopus.Diagnostics.OpenTelemetry;

namespace CalvaDor.Infrastructure.OpenTelemetry
{
    public class AutofacInstrumentationMiddleware : IResolveMiddleware
    {
        public void Execute(ResolveRequestContext context, System.Action<ResolveRequestContext> next)
        {
            var description = context.Service.Description;
            using var activity = ActivitySources.Autofac.StartActivity("Resolving " + description, ActivityKind.Internal);
            activity?.AddTag("autofac.type_being_requested", description);
            activity?.AddTag("autofac.type_being_resolved", context.Registration.Activator.LimitType.Name);
            // next runs inside the using scope, so the activity's duration includes the rest of
            // the pipeline and any nested resolves.
            next(context);
        }

        public PipelinePhase Phase => PipelinePhase.Decoration;
    }
}
