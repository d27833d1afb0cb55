/*
 * Wraps the rest of the pipeline in the injected IUnitOfWork, named after the request path. It
 * completes the unit after a normal return and abandons it when an exception escapes, unless
 * downstream code already did either. Exceptions are always rethrown.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Infrastructure.UnitsOfWork;

namespace CalvaDor.Web
{
    public class UnitOfWorkMiddleware
    {
        readonly RequestDelegate next;

        public UnitOfWorkMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task InvokeAsync(HttpContext httpContext, IUnitOfWork unitOfWork)
        {
            unitOfWork.SetName(httpContext.Request.Path);
            try
            {
                await next.Invoke(httpContext);
                if (unitOfWork.IsCompleted || unitOfWork.IsAbandoned)
                {
                    return;
                }

                // If Complete throws, for example when RequestAborted cancels it, the catch below
                // abandons the unit.
                await unitOfWork.Complete(httpContext.RequestAborted);
            }
            catch (Exception)
            {
                if (unitOfWork.IsCompleted || unitOfWork.IsAbandoned)
                {
                    throw;
                }
                await unitOfWork.Abandon(httpContext.RequestAborted);
                throw;
            }
        }
    }
}
