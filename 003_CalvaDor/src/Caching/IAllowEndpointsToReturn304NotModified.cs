namespace CalvaDor.Caching;

/// <summary>
/// Marks an action attribute whose endpoint may answer 304 Not Modified, so the API description
/// documents a 304 response for that action.
/// </summary>
public interface IAllowEndpointsToReturn304NotModified
{
}
