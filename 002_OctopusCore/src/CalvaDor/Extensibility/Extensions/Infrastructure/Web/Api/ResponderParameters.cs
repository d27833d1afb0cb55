namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// A named value an endpoint reads from the request: from the route when it is a path parameter,
/// otherwise from the query string.
/// </summary>
public interface IResponderParameter<T>
{
    string Name { get; }
}

/// <summary>
/// A parameter read from the route values rather than from the query string.
/// </summary>
public interface IResponderPathParameter<T> : IResponderParameter<T>
{
}

/// <summary>
/// A parameter whose absence fails the request.
/// </summary>
public interface IRequiredParameter
{
}

public interface IRequiredParameter<T> : IResponderParameter<T>, IRequiredParameter
{
}

/// <summary>
/// A parameter that falls back to DefaultValue when the request does not carry it.
/// </summary>
public interface IOptionalParameter<T> : IResponderParameter<T>
{
    T DefaultValue { get; }
}

/// <summary>
/// A required route parameter, e.g. the "id" in "/accounts/{id}/details".
/// </summary>
public class RequiredPathParameterProperty<T> : IRequiredParameter<T>, IResponderPathParameter<T>
{
    public RequiredPathParameterProperty(string name, string description)
    {
        Name = name;
        Description = description;
    }

    public string Name { get; }

    public string Description { get; }
}
