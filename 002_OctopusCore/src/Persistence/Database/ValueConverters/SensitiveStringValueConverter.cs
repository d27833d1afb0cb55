/*
 * Encrypts a SensitiveString with the master key and stores the ciphertext as Base64 text. On
 * read, the text is decoded and decrypted.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class SensitiveStringValueConverter : ValueConverter<SensitiveString, string>
{
    public SensitiveStringValueConverter(IMasterKeyEncryption masterKey) :
        base(v => WriteDatabase(masterKey, v), v => ReadDatabase(masterKey, v))
    {
    }

    static string WriteDatabase(IMasterKeyEncryption masterKey, SensitiveString value)
    {
        var sensitiveValue = value.Value;
        // The ciphertext is Base64 encoded so it fits a string column.
        return masterKey.StringToCiphertext(sensitiveValue).ToBase64();
    }

    static SensitiveString ReadDatabase(IMasterKeyEncryption masterKey, string encrypted)
    {
        var sensitiveValue = masterKey.ToPlaintextString(EncryptedBytes.FromBase64(encrypted));
        // The decrypted plaintext is wrapped again, so the entity receives a SensitiveString
        // rather than a plain string.
        return sensitiveValue.ToSensitiveString();
    }
}
