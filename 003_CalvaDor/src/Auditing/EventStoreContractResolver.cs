/*
 * Builds JSON contracts for audit serialization. Members marked ExportSkipped are left out.
 * Members marked Encrypted are written through one EncryptedValueConverter wrapping the supplied
 * IMasterKeyEncryption, which EventStore supplies as a hash calculator.
 */
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Model;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;

namespace CalvaDor.Auditing
{
    public class EventStoreContractResolver : DefaultContractResolver
    {
        readonly EncryptedValueConverter encryptedValueConverter;

        public EventStoreContractResolver(IMasterKeyEncryption masterKey)
        {
            encryptedValueConverter = new EncryptedValueConverter(masterKey);
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var jsonProperty = base.CreateProperty(member, memberSerialization);

            if (member.GetCustomAttributes(typeof(ExportSkippedAttribute), true).Any())
                jsonProperty.Ignored = true;

            // Work around secret encrypted value issue... private set properties get ignored
            if (!jsonProperty.Writable && member is PropertyInfo)
            {
                // GetSetMethod(true) also finds non-public setters, so a private set makes the
                // property writable; a property with no setter stays read-only.
                var hasPrivateSetter = ((PropertyInfo)member).GetSetMethod(true) != null;
                jsonProperty.Writable = hasPrivateSetter;
            }

            // One converter instance, built in the constructor, is shared by every Encrypted
            // member this resolver handles.
            if (member.GetCustomAttributes(typeof(EncryptedAttribute), true).Any())
                jsonProperty.Converter = jsonProperty.MemberConverter = encryptedValueConverter;

            return jsonProperty;
        }
    }
}
