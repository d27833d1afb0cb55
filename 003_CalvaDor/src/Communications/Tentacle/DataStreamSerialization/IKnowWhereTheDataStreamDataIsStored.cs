namespace CalvaDor.Communications.Tentacle.DataStreamSerialization;

/// <summary>
/// Says where one data stream's content is kept while its message waits in the queue: in the content
/// repository or inline in the message metadata. The metadata is serialised with its type names, so
/// the implementation comes back as it was written.
/// </summary>
public interface IKnowWhereTheDataStreamDataIsStored
{
}
