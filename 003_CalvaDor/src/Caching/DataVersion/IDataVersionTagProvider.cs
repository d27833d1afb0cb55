namespace CalvaDor.Caching.DataVersion;

/// <summary>
/// Callers get the version as a plain string tag.
/// </summary>
public interface IDataVersionTagProvider
{
    /// <summary>
    /// This gets the data version of the organisations tenant tag sets
    /// </summary>
    /// <returns>a tenant tag set version string</returns>
    string GetDataVersionTag();
}
