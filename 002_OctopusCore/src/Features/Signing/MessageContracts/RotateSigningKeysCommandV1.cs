/*
 * Experimental command to rotate signing keys; neither the command nor its response carries any
 * data.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Signing.MessageContracts;

[Experimental]
[MessageContract]
public class RotateSigningKeysCommandV1 : ICommand<RotateSigningKeysCommandV1, RotateSigningKeysResponseV1>
{
}

[Experimental]
[MessageContract]
public class RotateSigningKeysResponseV1
{
    public RotateSigningKeysResponseV1()
    {
    }
}
