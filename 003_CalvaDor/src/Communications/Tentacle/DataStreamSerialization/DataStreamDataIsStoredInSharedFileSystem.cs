/*
 * Marker with no data: the stream's bytes are in the file repository.
 */
namespace CalvaDor.Communications.Tentacle.DataStreamSerialization;

public class DataStreamDataIsStoredInSharedFileSystem : IKnowWhereTheDataStreamDataIsStored
{
}
