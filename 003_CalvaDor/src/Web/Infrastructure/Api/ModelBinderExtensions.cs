/*
 * Generic wrappers over IModelBinder that pass typeof(TModel) to the untyped methods and cast a
 * bound value back to TModel, leaving None as None. Validate forwards its arguments unchanged.
 */
using System;
using Octopus.CoreUtilities;

namespace CalvaDor.Web.Infrastructure.Api
{
    public static class ModelBinderExtensions
    {
        public static Maybe<TModel> Bind<TModel>(this IModelBinder modelBinder)
        {
            return modelBinder.Bind(typeof(TModel)).Select(m => (TModel) m);
        }

        public static Maybe<TModel> BindAndValidate<TModel>(this IModelBinder modelBinder)
        {
            return modelBinder.BindAndValidate(typeof(TModel)).Select(m => (TModel)m);
        }

        public static void Validate(this IModelBinder modelBinder, Type modelType, object instance)
        {
            modelBinder.Validate(modelType, instance);
        }
    }
}
