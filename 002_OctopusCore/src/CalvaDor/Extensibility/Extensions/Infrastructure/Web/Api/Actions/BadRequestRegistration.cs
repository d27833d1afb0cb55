namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api.Actions;

/// <summary>
/// An endpoint's bad-request answer; its description is the error message sent.
/// </summary>
public class BadRequestRegistration
{
    public BadRequestRegistration(string description)
    {
        Description = description;
    }

    public string Description { get; }

    public IOctoResponseProvider Response() => new OctoBadRequestResponse(Description);
}
