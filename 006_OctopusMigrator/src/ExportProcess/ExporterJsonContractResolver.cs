/*
 * Adjusts Json.NET property contracts for export. Members marked ExportSkipped are ignored.
 * Properties not writable by default are made writable when they have a setter of any
 * accessibility. Members marked Encrypted get an EncryptedValueConverter built from the master
 * key.
 */
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Model;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Migrator.ExportProcess
{
    public class ExporterJsonContractResolver : DefaultContractResolver
    {
        readonly IMasterKeyEncryption masterKey;

        public ExporterJsonContractResolver(IMasterKeyEncryption masterKey)
        {
            this.masterKey = masterKey;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            if (member.GetCustomAttributes(typeof (ExportSkippedAttribute), true).Any())
            {
                property.Ignored = true;
            }

            if (!property.Writable)
            {
                var prop = member as PropertyInfo;
                if (prop != null)
                {
                    // GetSetMethod(true) also finds non-public setters, so a property with a
                    // private setter can still be populated.
                    property.Writable = prop.GetSetMethod(true) != null;
                }
            }

            if (member.GetCustomAttributes(typeof (EncryptedAttribute), true).Any())
            {
                property.Converter = property.MemberConverter = new EncryptedValueConverter(masterKey);
            }

            return property;
        }
    }
}
