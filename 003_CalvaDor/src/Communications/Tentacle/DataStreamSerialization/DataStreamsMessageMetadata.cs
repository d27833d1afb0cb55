/*
 * Maps each data stream Id to where that stream's bytes are stored.
 */
using System;
using System.Collections.Generic;

namespace CalvaDor.Communications.Tentacle.DataStreamSerialization;

public class DataStreamsMessageMetadata
{
    public Dictionary<Guid, IKnowWhereTheDataStreamDataIsStored> DataStreamStorageLocation { get; set; } = new();
}
