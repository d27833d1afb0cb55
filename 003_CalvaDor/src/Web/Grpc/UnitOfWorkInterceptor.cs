/*
 * Wraps each unary gRPC call in a unit of work named after the method: completed when the handler
 * succeeds, abandoned if the handler or Complete throws, after which the error is rethrown.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Diagnostics.OpenTelemetry;

namespace CalvaDor.Web.Grpc
{
    public class UnitOfWorkInterceptor : Interceptor
    {
        readonly Lazy<IUnitOfWork> unitOfWork;

        public UnitOfWorkInterceptor(Lazy<IUnitOfWork> unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request,
            ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
        {
            // The tracing activity spans the whole call, including Complete or Abandon, and is
            // disposed on exit.
            using var _ = ActivitySources.Default.StartActivity("UnitOfWorkInterceptor", kind: ActivityKind.Internal);
            // Resolved on first access, so the unit of work is created only once a unary call
            // needs it.
            var uow = unitOfWork.Value;

            uow.SetName(context.Method);

            try
            {
                var response = await continuation(request, context);
                await uow.Complete(context.CancellationToken);
                return response;
            }
            catch (Exception)
            {
                await uow.Abandon(context.CancellationToken);
                throw;
            }
        }
    }
}
