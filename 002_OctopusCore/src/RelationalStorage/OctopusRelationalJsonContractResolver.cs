using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Nevermore;
using Nevermore.Mapping;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Model;

namespace Octopus.Core.RelationalStorage
{
    /// <summary>
    /// Gives every property marked with EncryptedAttribute a converter bound to this resolver's
    /// master key, so those values are stored encrypted.
    /// </summary>
    public class OctopusRelationalJsonContractResolver : RelationalJsonContractResolver
    {
        private readonly IMasterKeyEncryption masterKey;

        public OctopusRelationalJsonContractResolver(RelationalMappings mappings, IMasterKeyEncryption masterKey)
            : base(mappings)
        {
            this.masterKey = masterKey;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var jsonProperty = base.CreateProperty(member, memberSerialization);

            // Because models have been extracted out into their own assembly(s), we cannot use
            // IMasterKeyEncryption in an EncryptedValueConverter, so we set the master key here
            if (member.GetCustomAttributes(typeof(EncryptedAttribute), true).Any())
                jsonProperty.Converter = new EncryptedValueConverter(masterKey);

            return jsonProperty;
        }
    }
}
