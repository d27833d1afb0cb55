namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// An extension's list of endpoints: each subclass adds its routes in its constructor, and the web
/// host serves one controller per registration.
/// </summary>
public abstract class RegistersEndpoints
{
    readonly List<EndpointRegistration> registrations = new();

    public IReadOnlyList<EndpointRegistration> Registrations => registrations;

    /// <summary>
    /// Path may hold route parameters such as "{id}" and query parts such as "{?skip}".
    /// </summary>
    protected void Add(string method, string path, RouteCategory category, Type actionType, IEndpointInvocation invocation, string description, string? tag = null)
    {
        registrations.Add(new EndpointRegistration(method, path, category, actionType, invocation, description, tag));
    }

    public class EndpointRegistration
    {
        public EndpointRegistration(string method, string path, RouteCategory category, Type actionType, IEndpointInvocation invocation, string description, string? tag)
        {
            Method = method;
            Path = path;
            Category = category;
            ActionType = actionType;
            Invocation = invocation;
            Description = description;
            Tag = tag;
        }

        public string Method { get; }

        public string Path { get; }

        public RouteCategory Category { get; }

        public Type ActionType { get; }

        public IEndpointInvocation Invocation { get; }

        public string Description { get; }

        public string? Tag { get; }
    }
}
