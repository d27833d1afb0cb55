/*
 * Stores a SensitiveStringArray as one encrypted string. On write, the array is serialized to
 * JSON, encrypted with the master key and Base64 encoded. Reading decodes the Base64, decrypts it
 * and deserializes the JSON back into an array.
 */
using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class SensitiveStringArrayValueConverter : ValueConverter<SensitiveStringArray, string>
{
    public SensitiveStringArrayValueConverter(IMasterKeyEncryption masterKey) :
        base(v => WriteDatabase(masterKey, v), v => ReadDatabase(masterKey, v))
    {
    }

    static string WriteDatabase(IMasterKeyEncryption masterKey, SensitiveStringArray value)
    {
        var stringJson = JsonConvert.SerializeObject(value.Value);
        return masterKey.StringToCiphertext(stringJson).ToBase64();
    }

    static SensitiveStringArray ReadDatabase(IMasterKeyEncryption masterKey, string encrypted)
    {
        var stringJson = masterKey.ToPlaintextString(EncryptedBytes.FromBase64(encrypted));
        var strings = JsonConvert.DeserializeObject<string[]>(stringJson);
        // Stored JSON null deserializes to null, which is rejected with a DataException instead of
        // becoming an empty array.
        if (strings == null) throw new DataException("Unable to deserialize SensitiveStringArray from database.");
        return new SensitiveStringArray(strings);
    }
}
