/*
 * Before each action runs, finds the one action argument that is a command, request or resource
 * and stores it on the shared ModelAccessor, then continues the pipeline. When no argument
 * qualifies, the accessor is left unchanged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Mvc.Filters;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Middleware.ActionFilters
{
    public class ModelAccessorActionFilter : IAsyncActionFilter
    {
        readonly ModelAccessor modelAccessor;

        public ModelAccessorActionFilter(ModelAccessor modelAccessor)
        {
            this.modelAccessor = modelAccessor;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // SingleOrDefault throws InvalidOperationException when two or more arguments qualify,
            // so the action fails before it runs.
            var model = context.ActionArguments.Values.Where(IsCommandOrRequestOrResource).SingleOrDefault();
            if (model != null)
            {
                modelAccessor.Model = model;
            }

            await next();
        }

        /// <summary>
        /// Checks the argument's runtime type: a closed form of ICommand&lt;,&gt;,
        /// IRequest&lt;,&gt; or Resource&lt;&gt;, or any type assignable to the non-generic
        /// Resource. A null argument never matches.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining |
            System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
        static bool IsCommandOrRequestOrResource(object arg)
        {
            if (arg == null)
            {
                return false;
            }

            var argType = arg.GetType();
            if (argType.IsClosedTypeOf(typeof(ICommand<,>)))
            {
                return true;
            }

            if (argType.IsClosedTypeOf(typeof(IRequest<,>)))
            {
                return true;
            }

            if (argType.IsClosedTypeOf(typeof(Resource<>)))
            {
                return true;
            }

            if (argType.IsAssignableTo(typeof(Resource)))
            {
                return true;
            }

            return false;
        }
    }
}
