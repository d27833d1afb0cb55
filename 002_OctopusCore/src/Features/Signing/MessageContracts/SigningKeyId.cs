/*
 * String-valued id type for signing keys, built on CaseInsensitiveStringTinyType and marked with
 * IIdTinyType.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Signing.MessageContracts;

public class SigningKeyId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public SigningKeyId(string value) : base(value)
    {
    }
}
