namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// Marks a class that runs the action TAction on its behalf (an invoker or an adapter), so the
/// wrapped action's type can be found from the wrapper's.
/// </summary>
public interface IEndpointActionWrapper<TAction>
{
}
