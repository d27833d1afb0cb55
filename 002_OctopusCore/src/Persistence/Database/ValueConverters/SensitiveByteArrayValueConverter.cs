/*
 * Encrypts a SensitiveByteArray with the master key service when it is written and decrypts it
 * when it is read, so the column holds only ciphertext bytes. Both conversion lambdas capture the
 * key service when the converter is constructed.
 */
using System.IO;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Model;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class SensitiveByteArrayValueConverter : ValueConverter<SensitiveByteArray, byte[]>
{
    public SensitiveByteArrayValueConverter(IMasterKeyEncryption masterKey) :
        base(v => WriteDatabase(masterKey, v), v => ReadDatabase(masterKey, v))
    {
    }

    static byte[] WriteDatabase(IMasterKeyEncryption masterKey, SensitiveByteArray value)
    {
        var sensitiveValueBytes = value.Value;
        return masterKey.ToEncryptedBytes(sensitiveValueBytes);
    }

    static SensitiveByteArray ReadDatabase(IMasterKeyEncryption masterKey, byte[] encrypted)
    {
        // The stored bytes are wrapped in a MemoryStream because the decrypt call takes a stream.
        return new SensitiveByteArray(masterKey.ToDecryptedBytes(new MemoryStream(encrypted)));
    }
}
