namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api.Actions;

/// <summary>
/// An endpoint's answer to a caller it does not let in.
/// </summary>
public class UnauthorisedRegistration
{
    public IOctoResponseProvider Response() => new OctoUnauthorisedResponse();
}
