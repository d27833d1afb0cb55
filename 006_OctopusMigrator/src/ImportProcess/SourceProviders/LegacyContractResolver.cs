/*
 * Extends Json.NET's default contract resolver so that a property whose member carries
 * EncryptedAttribute, directly or by inheritance, gets an EncryptedValueConverter bound to the
 * supplied master key encryption. All other properties keep the default handling.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Model;
using System.Linq;
using System.Reflection;

namespace Octopus.Migrator.ImportProcess.SourceProviders
{
    public class LegacyContractResolver : DefaultContractResolver
    {
        private readonly IMasterKeyEncryption masterKey;

        public LegacyContractResolver(IMasterKeyEncryption masterKey)
        {
            this.masterKey = masterKey;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            if (member.GetCustomAttributes(typeof (EncryptedAttribute), true).Any())
                property.MemberConverter = property.Converter = new EncryptedValueConverter(masterKey);

            return property;
        }
    }
}
