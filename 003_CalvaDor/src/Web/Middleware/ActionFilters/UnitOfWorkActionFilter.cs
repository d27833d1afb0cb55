/*
 * Wraps each action in the request's unit of work. It names the unit after the request path, runs
 * the action, then completes the unit if no exception was recorded and abandons it otherwise.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Filters;
using Octopus.Core.Infrastructure.UnitsOfWork;

namespace CalvaDor.Web.Middleware.ActionFilters
{
    public class UnitOfWorkActionFilter : IAsyncActionFilter
    {
        readonly IUnitOfWork unitOfWork;

        public UnitOfWorkActionFilter(IUnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            unitOfWork.SetName(context.HttpContext.Request.Path);
            var executedContext = await next();

            // Exception stays set even when an inner filter marked it handled, so such requests
            // still abandon the unit.
            if (executedContext.Exception == null)
            {
                try
                {
                    await unitOfWork.Complete(context.HttpContext.RequestAborted);
                }
                catch
                {
                    // If Complete fails, the unit is abandoned and the original exception is
                    // rethrown to the pipeline.
                    await unitOfWork.Abandon(context.HttpContext.RequestAborted);
                    throw;
                }
            }
            else
            {
                await unitOfWork.Abandon(context.HttpContext.RequestAborted);
            }
        }
    }
}
