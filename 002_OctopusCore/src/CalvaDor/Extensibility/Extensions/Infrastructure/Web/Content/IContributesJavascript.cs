namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Content;

/// <summary>
/// An extension (such as a sign-in provider) whose scripts the portal loads.
/// </summary>
public interface IContributesJavascript
{
    IEnumerable<string> GetJavascriptUris();
}
