/*
 * Binds a request to a given type, with or without validation, returning a Maybe; Validate checks
 * an instance that already exists.
 */
using System;
using Octopus.CoreUtilities;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IModelBinder
    {
        Maybe<object> Bind(Type type);
        Maybe<object> BindAndValidate(Type type);
        void Validate(Type modelType, object instance);
    }
}
