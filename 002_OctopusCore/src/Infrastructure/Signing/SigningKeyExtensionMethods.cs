using Octopus.Core.Model.Signing;

namespace Octopus.Core.Infrastructure.Signing
{
    public static class SigningKeyExtensionMethods
    {
        public static PrivateSigningKey ToPrivateSigningKey(this SigningKey signingKey)
        {
            // The Value calls assume Id and PrivateKey are set on the stored key.
            return new PrivateSigningKey(signingKey.Id.Value, signingKey.PrivateKey.Value);
        }

        public static PublicSigningKey ToPublicSigningKey(this SigningKey signingKey)
        {
            return new PublicSigningKey(signingKey.Id.Value, signingKey.PublicKey.Value);
        }

        /// <summary>A key counts as activated once an activation time is recorded on it.</summary>
        public static bool IsActivated(this SigningKey signingKey) => signingKey.Activated.HasValue;

        /// <summary>A key counts as expired once an expiry time is recorded on it.</summary>
        public static bool IsExpired(this SigningKey signingKey) => signingKey.Expired.HasValue;
    }
}
