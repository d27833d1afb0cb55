namespace CalvaDor.Caching.DataVersion;

/// <summary>
/// The data version tag of the stored rows of one model type. The cache filter resolves one per
/// entity type it checks and reads it as a plain <see cref="IDataVersionTagProvider"/>.
/// </summary>
public interface IDataVersionTagProvider<TModel> : IDataVersionTagProvider
{
}
