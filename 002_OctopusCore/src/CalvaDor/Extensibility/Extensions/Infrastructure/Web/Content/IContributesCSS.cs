namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Content;

/// <summary>
/// An extension (such as a sign-in provider) whose style sheets the portal loads.
/// </summary>
public interface IContributesCSS
{
    IEnumerable<string> GetCSSUris();
}
