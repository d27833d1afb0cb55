namespace Octopus.Core.Security.MasterKey
{
    /// <summary>
    /// Encrypts and decrypts the server's sign-in cookies, with a key derived from the master key
    /// for that use alone (no encryption at all when the server runs without a master key).
    /// </summary>
    public interface ICookieKeyEncryption : IMasterKeyEncryption
    {
    }
}
