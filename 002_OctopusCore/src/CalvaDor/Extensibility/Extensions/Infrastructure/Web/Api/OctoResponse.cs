namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// What an extension's endpoint answers, with the cookies and headers to send along. A response is
/// its own provider, so an action can return one as it is.
/// </summary>
public abstract class OctoResponse : IOctoResponseProvider
{
    readonly List<OctoCookie> cookies = new();
    readonly Dictionary<string, List<string>> headers = new(StringComparer.OrdinalIgnoreCase);

    OctoResponse IOctoResponseProvider.Response => this;

    public OctoResponse WithCookie(OctoCookie cookie)
    {
        cookies.Add(cookie);
        return this;
    }

    /// <summary>
    /// Adds values to the header; names match case-insensitively, as in HTTP.
    /// </summary>
    public OctoResponse WithHeader(string name, params string[] values)
    {
        if (!headers.TryGetValue(name, out var existing))
            headers[name] = existing = new List<string>();
        existing.AddRange(values);
        return this;
    }

    public IEnumerable<OctoCookie> GetCookies() => cookies;

    public IEnumerable<KeyValuePair<string, IEnumerable<string>>> GetHeaders()
        => headers.Select(h => new KeyValuePair<string, IEnumerable<string>>(h.Key, h.Value));
}

/// <summary>
/// Answers with the model as the response body.
/// </summary>
public class OctoDataResponse : OctoResponse
{
    public OctoDataResponse(object model)
    {
        Model = model;
    }

    public object Model { get; }
}

public class OctoRedirectResponse : OctoResponse
{
    public OctoRedirectResponse(string url)
    {
        Url = url;
    }

    public string Url { get; }
}

/// <summary>
/// Refuses the request with the given error messages.
/// </summary>
public class OctoBadRequestResponse : OctoResponse
{
    public OctoBadRequestResponse(params string[] errorMessages)
    {
        ErrorMessages = errorMessages;
    }

    public string[] ErrorMessages { get; }
}

public class OctoBadRequestWithDetailsResponse : OctoBadRequestResponse
{
    public OctoBadRequestWithDetailsResponse(params string[] errorMessages) : base(errorMessages)
    {
    }
}

public class OctoUnauthorisedResponse : OctoResponse
{
}
