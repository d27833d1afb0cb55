using Octopus.TinyTypes;

namespace Octopus.Core.Util
{
    /// <summary>
    /// A password, API key or token as it is stored: the output of <see cref="PasswordHasher"/>,
    /// never the secret itself. Compared case by case.
    /// </summary>
    public class EncodedPasswordHash : CaseSensitiveStringTinyType
    {
        public EncodedPasswordHash(string value) : base(value)
        {
        }
    }
}
