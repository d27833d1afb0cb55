/*
 * Extends the Nevermore inherited-class converter so that properties marked with
 * EncryptedAttribute are stored as Base64 ciphertext made with the master key. On load they are
 * decrypted back into plain strings, and every other property goes through the base behaviour
 * unchanged.
 */
using System.Linq;
using System.Reflection;
using Nevermore;
using Nevermore.Mapping;
using Nevermore.Serialization;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Model;

namespace Octopus.Core.RelationalStorage
{
    public abstract class OctopusInheritedClassConverter<TDocument> : InheritedClassConverter<TDocument>
    {
        /// <summary>
        /// Used to encrypt on write and to decrypt on read, so stored documents can only be read
        /// back with the same master key that wrote them.
        /// </summary>
        private readonly IMasterKeyEncryption masterKey;

        protected OctopusInheritedClassConverter(IMasterKeyEncryption masterKey, RelationalMappings relationalMappings = null) : base(relationalMappings)
        {
            this.masterKey = masterKey;
        }

        protected override object GetPropertyValue(PropertyInfo property, object instance)
        {
            // Because models have been extracted out into their own assembly(s), we cannot use
            // IMasterKeyEncryption in an EncryptedValueConverter, so we handle encryption here
            if (property.GetCustomAttributes(typeof(EncryptedAttribute), true).Any())
            {
                // The cast requires every encrypted property to be a string; any other type fails
                // here with an InvalidCastException.
                var value = (string)property.GetValue(instance, null);
                // A null value stays null, so no ciphertext is produced for an absent value.
                return value == null ? null : masterKey.StringToCiphertext(value).ToBase64();
            }

            return base.GetPropertyValue(property, instance);
        }

        protected override void SetPropertyValue(PropertyInfo property, object instance, object value)
        {
            if (property.GetCustomAttributes(typeof(EncryptedAttribute), true).Any())
            {
                string text = null;

                // The stored value must be the Base64 text written by GetPropertyValue; a null
                // value leaves the property set to null.
                if (value != null)
                    text = masterKey.ToPlaintextString(EncryptedBytes.FromBase64((string)value));

                property.SetValue(instance, text);
            }
            else
            {
                base.SetPropertyValue(property, instance, value);
            }
        }
    }
}
