using System;
using System.IO;
using System.Security.Cryptography;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.MasterKey
{
    /// <summary>
    /// AES-CBC encryption of values and streams under a master key. A value keeps its random IV in
    /// EncryptedBytes.Salt; a stream carries its IV in front of the ciphertext. A detectable value also
    /// carries, after the IV in Salt, an HMAC of IV and ciphertext, so reading it with the wrong key
    /// fails instead of yielding other bytes.
    /// </summary>
    public static class MasterKeyEncryption
    {
        const int KeySizeInBytes = 16;
        const int IvSizeInBytes = 16;
        const int TagSizeInBytes = 16;

        public static byte[] GenerateKey()
        {
            return RandomNumberGenerator.GetBytes(KeySizeInBytes);
        }

        public static EncryptedBytes ToCipherText(byte[] key, byte[] plaintext, bool forceDetectable)
            => ToCiphertext(key, plaintext, forceDetectable);

        public static EncryptedBytes ToCiphertext(byte[] key, byte[] plaintext, bool forceDetectable)
        {
            using var aes = CreateAes(key);
            var iv = RandomNumberGenerator.GetBytes(IvSizeInBytes);
            var ciphertext = aes.EncryptCbc(plaintext, iv);
            if (!forceDetectable)
                return new EncryptedBytes(ciphertext, iv);

            var salt = new byte[IvSizeInBytes + TagSizeInBytes];
            iv.CopyTo(salt, 0);
            Tag(key, iv, ciphertext).CopyTo(salt, IvSizeInBytes);
            return new EncryptedBytes(ciphertext, salt);
        }

        public static byte[] ToPlaintext(byte[] key, EncryptedBytes encrypted)
        {
            var salt = encrypted.Salt;
            if (salt.Length != IvSizeInBytes && salt.Length != IvSizeInBytes + TagSizeInBytes)
                throw new CryptographicException("The encrypted value's salt is not an IV this key encryption wrote.");

            var iv = salt.AsSpan(0, IvSizeInBytes).ToArray();
            if (salt.Length == IvSizeInBytes + TagSizeInBytes)
            {
                var expected = Tag(key, iv, encrypted.Ciphertext);
                if (!CryptographicOperations.FixedTimeEquals(expected, salt.AsSpan(IvSizeInBytes)))
                    throw new CryptographicException("The value was not encrypted with this master key.");
            }

            using var aes = CreateAes(key);
            return aes.DecryptCbc(encrypted.Ciphertext, iv);
        }

        public static Stream ReadAsCipherText(byte[] key, Stream plaintext) => ReadAsCiphertext(key, plaintext);

        /// <summary>
        /// A stream that reads as the IV followed by the ciphertext of what it reads from plaintext.
        /// </summary>
        public static Stream ReadAsCiphertext(byte[] key, Stream plaintext)
        {
            using var aes = CreateAes(key);
            var iv = RandomNumberGenerator.GetBytes(IvSizeInBytes);
            var encrypting = new CryptoStream(plaintext, aes.CreateEncryptor(key, iv), CryptoStreamMode.Read);
            return new PrefixedReadStream(iv, encrypting);
        }

        /// <summary>
        /// Reads the IV from the front of ciphertext, then decrypts the rest as it is read.
        /// </summary>
        public static Stream ReadAsPlaintext(byte[] key, Stream ciphertext, bool leaveOpen = false)
        {
            var iv = new byte[IvSizeInBytes];
            ciphertext.ReadExactly(iv);
            using var aes = CreateAes(key);
            return new CryptoStream(ciphertext, aes.CreateDecryptor(key, iv), CryptoStreamMode.Read, leaveOpen);
        }

        /// <summary>
        /// Writes a fresh IV to stream, then encrypts what is written to the returned stream into it.
        /// The last block is written when the returned stream is disposed.
        /// </summary>
        public static Stream WriteCiphertextTo(byte[] key, Stream stream, bool leaveOpen = false)
        {
            using var aes = CreateAes(key);
            var iv = RandomNumberGenerator.GetBytes(IvSizeInBytes);
            stream.Write(iv);
            return new CryptoStream(stream, aes.CreateEncryptor(key, iv), CryptoStreamMode.Write, leaveOpen);
        }

        static Aes CreateAes(byte[] key)
        {
            if (key == null || key.Length == 0)
                throw new ArgumentException("The Master Key should not be null.", nameof(key));
            var aes = Aes.Create();
            aes.Key = key;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        static byte[] Tag(byte[] key, byte[] iv, byte[] ciphertext)
        {
            using var hmac = new HMACSHA256(key);
            hmac.TransformBlock(iv, 0, iv.Length, null, 0);
            hmac.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
            return hmac.Hash!.AsSpan(0, TagSizeInBytes).ToArray();
        }

        /// <summary>
        /// Reads a fixed prefix, then the inner stream; disposing it disposes the inner stream.
        /// </summary>
        sealed class PrefixedReadStream : Stream
        {
            readonly byte[] prefix;
            readonly Stream inner;
            int prefixPosition;

            public PrefixedReadStream(byte[] prefix, Stream inner)
            {
                this.prefix = prefix;
                this.inner = inner;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (prefixPosition < prefix.Length)
                {
                    var n = Math.Min(count, prefix.Length - prefixPosition);
                    Array.Copy(prefix, prefixPosition, buffer, offset, n);
                    prefixPosition += n;
                    return n;
                }

                return inner.Read(buffer, offset, count);
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing) inner.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
