namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// Marks a member whose visibility in the API is set apart from the default.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class OctoVisibilityAttribute : Attribute
{
}
