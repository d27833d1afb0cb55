/*
 * Wraps a secret as Base64 cipher text plus salt and an algorithm name, and serializes only those
 * three. It decrypts lazily the first time PlainText is called. Algorithms come from a static
 * registry keyed by name, ignoring case, which starts with AES256/1. Encrypting looks the
 * algorithm up at once, while a value rebuilt from JSON waits until decryption. Equality compares
 * the stored encrypted form, not the plain text, and implicit conversions let strings and
 * encrypted values be used interchangeably.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Security
{
    public class EncryptedValue : IEquatable<EncryptedValue>
    {
        static readonly Dictionary<string, EncryptionAlgorithm> SupportedAlgorithms;
        public static readonly string DefaultAlgorithm;

        [JsonIgnore]
        readonly string cipherText;

        [JsonIgnore]
        readonly string salt;

        [JsonIgnore]
        readonly string algorithmName;

        /// <summary>
        /// Decryption runs once, on first access, and the result is cached for the life of the
        /// instance. An unknown algorithm or bad data therefore surfaces from PlainText, not from
        /// construction.
        /// </summary>
        [JsonIgnore]
        readonly Lazy<string> plainText;

        static EncryptedValue()
        {
            SupportedAlgorithms = new Dictionary<string, EncryptionAlgorithm>(StringComparer.OrdinalIgnoreCase);
            DefaultAlgorithm = "AES256/1";
            SupportedAlgorithms.Add(DefaultAlgorithm, new Aes256EncryptionAlgorithm());
        }

        /// <summary>
        /// Create an encrypted value from its cipher text, salt and the algorithm that was used to encrypt it
        /// </summary>
        [JsonConstructor]
        public EncryptedValue(string cipherText, string salt, string algorithm)
        {
            algorithmName = algorithm;
            this.cipherText = cipherText;
            this.salt = salt;
            plainText = new Lazy<string>(Decrypt);
        }

        public EncryptedValue(string plainText) : this(plainText, DefaultAlgorithm)
        {
        }

        public EncryptedValue(string plainText, string algorithm)
        {
            var alg = GetAlgorithm(algorithm);
            // Null plain text is encrypted as an empty string, so PlainText later returns ""
            // rather than null.
            var result = alg.Encrypt(plainText ?? string.Empty);
            algorithmName = algorithm;
            cipherText = EncodeBytes(result.CipherText);
            salt = EncodeBytes(result.Salt);
            this.plainText = new Lazy<string>(Decrypt);
        }

        [JsonProperty]
        public string CipherText
        {
            get { return cipherText; }
        }

        [JsonProperty]
        public string Salt
        {
            get { return salt; }
        }

        [JsonProperty]
        public string Algorithm
        {
            get { return algorithmName; }
        }

        public string PlainText()
        {
            return plainText.Value;
        }

        string Decrypt()
        {
            var alg = GetAlgorithm(algorithmName);
            return alg.Decrypt(DecodeBytes(cipherText), DecodeBytes(salt));
        }

        static string EncodeBytes(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        static byte[] DecodeBytes(string data)
        {
            return Convert.FromBase64String(data);
        }

        static EncryptionAlgorithm GetAlgorithm(string name)
        {
            EncryptionAlgorithm alg;
            // An unregistered name throws NotSupportedException. A null name makes the dictionary
            // lookup throw ArgumentNullException instead.
            if (!SupportedAlgorithms.TryGetValue(name, out alg))
            {
                throw new NotSupportedException(string.Format("The encryption algorithm '{0}' is not supported", name));
            }

            return alg;
        }

        public static void RegisterSupportedAlgorithm(string name, EncryptionAlgorithm algorithm)
        {
            // Dictionary.Add throws ArgumentException if the name, compared ignoring case, is
            // already registered.
            SupportedAlgorithms.Add(name, algorithm);
        }

        public static void UnregisterSupportedAlgorithm(string name)
        {
            // Values that carry this algorithm name and have not yet been decrypted will throw on
            // their first PlainText call.
            SupportedAlgorithms.Remove(name);
        }

        public override string ToString()
        {
            return PlainText();
        }

        public static implicit operator EncryptedValue(string value)
        {

            // A null string still yields an encrypted empty value, not null.
            return new EncryptedValue(value);
        }

        public static implicit operator string(EncryptedValue value)
        {
            if (value == null)
                return null;

            return value.PlainText();
        }

        public static bool IsSupported(string algorithmName)
        {
            return SupportedAlgorithms.ContainsKey(algorithmName);
        }


        public bool Equals(EncryptedValue other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Only the encrypted form is compared. With the default algorithm each encryption
            // draws a fresh random salt, so two values made from the same plain text are not
            // equal, while a Clone equals its source.
            return string.Equals(algorithmName, other.algorithmName) && string.Equals(salt, other.salt) && string.Equals(cipherText, other.cipherText);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The types must match exactly, so an instance of a derived class never equals a base
            // instance.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((EncryptedValue)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same three fields Equals uses, with multiply-by-397 and XOR;
                // unchecked lets the multiplication wrap on overflow.
                int hashCode = (algorithmName != null ? algorithmName.GetHashCode() : 0);
                hashCode = (hashCode*397)^(salt != null ? salt.GetHashCode() : 0);
                hashCode = (hashCode*397)^(cipherText != null ? cipherText.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(EncryptedValue left, EncryptedValue right)
        {
            // This resolves to the static object.Equals, which returns true for two nulls and
            // false for one null before it calls the override.
            return Equals(left, right);
        }

        public static bool operator !=(EncryptedValue left, EncryptedValue right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Creates a copy of the encrypted value from the encrypted bytes, salt and algorithm.
        /// This does NOT decrypt and then re-encrypt the value.
        /// </summary>
        public EncryptedValue Clone()
        {
            // The copy gets its own lazy cache, so it decrypts again on its first PlainText call.
            return new EncryptedValue(cipherText, salt, algorithmName);
        }
    }
}
