namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// Whether an endpoint's route sits at the server's root or under a space.
/// </summary>
public enum RouteCategory
{
    Global,
    SpaceScoped
}
