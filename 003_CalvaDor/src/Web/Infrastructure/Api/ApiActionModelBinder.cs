/*
 * Binds the current API action's model by passing the injected ApiContractSerializer to the model
 * accessor, so every Bind call deserializes through that one serializer instance.
 */
using Octopus.Core.Serialization.Json;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Web.Middleware.ActionFilters;

namespace CalvaDor.Web.Infrastructure.Api;

public class ApiActionModelBinder : IApiActionModelBinder
{
    readonly IModelAccessor modelAccessor;
    readonly ApiContractSerializer serializer;

    public ApiActionModelBinder(IModelAccessor modelAccessor, ApiContractSerializer serializer)
    {
        this.modelAccessor = modelAccessor;
        this.serializer = serializer;
    }

    public TModel Bind<TModel>() => modelAccessor.ModelAs<TModel>(serializer);
}
