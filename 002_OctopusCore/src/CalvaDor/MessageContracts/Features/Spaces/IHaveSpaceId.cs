namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// A message that names the space it belongs to; the service bus reads it to handle the message in
/// that space's partition.
/// </summary>
public interface IHaveSpaceId
{
    SpaceId SpaceId { get; }
}
