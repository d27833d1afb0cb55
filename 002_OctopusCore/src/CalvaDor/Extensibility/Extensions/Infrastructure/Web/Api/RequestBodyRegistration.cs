namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// Declares that an endpoint reads a request body of type TResource; IOctoRequest.GetBody takes it
/// to say which type to read.
/// </summary>
public class RequestBodyRegistration<TResource>
{
}
