/*
 * Encrypts serialised messages and decrypts them on read by wrapping the message stream with the
 * master key encryption service. With leaveOpen set to true the underlying stream stays open after
 * the wrapper is disposed, so the caller still owns it.
 */
using System.IO;
using Halibut.Queue.MessageStreamWrapping;
using Octopus.Core.Security.MasterKey;

namespace CalvaDor.Communications.Tentacle.Redis;

public class RedisMessageEncryptor : IMessageStreamWrapper
{
    readonly IMasterKeyEncryption encryption;

    public RedisMessageEncryptor(IMasterKeyEncryption encryption)
    {
        this.encryption = encryption;
    }

    public Stream WrapMessageSerialisationStream(Stream stream)
    {
        return encryption.WriteCiphertextTo(stream, leaveOpen: true);
    }

    public Stream WrapMessageDeserialisationStream(Stream stream)
    {
        return encryption.ReadAsPlaintext(stream, leaveOpen: true);
    }
}
