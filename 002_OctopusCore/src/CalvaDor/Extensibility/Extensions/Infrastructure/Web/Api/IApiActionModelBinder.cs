namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// Reads the current request's body as TModel.
/// </summary>
public interface IApiActionModelBinder
{
    TModel Bind<TModel>();
}
