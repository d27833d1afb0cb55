/*
 * Command for verifying signing keys. It takes the same optional issuer and optional
 * include-expired-keys inputs as the export request, and its response carries no data.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Signing.MessageContracts;

[MessageContract]
public class VerifySigningKeysCommandV1 : ICommand<VerifySigningKeysCommandV1, VerifySigningKeysResponseV1>
{
    [Optional]
    public string? Issuer { get; set; }

    [Optional]
    public bool? IncludeExpiredKeys { get; set; }
}

[MessageContract]
public class VerifySigningKeysResponseV1
{
    public VerifySigningKeysResponseV1()
    {
    }
}
