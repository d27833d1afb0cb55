/*
 * Defines a space-scoped request for the certificate of one account, keyed by space and account
 * id, and the response that carries it as an X509Certificate2.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Accounts.MessageContracts;

[MessageContract]
public class GetAccountCertificateRequest : IRequest<GetAccountCertificateRequest, GetAccountCertificateResponse>,
                                            ISpaceScoped
{
    protected GetAccountCertificateRequest()
    {
    }

    public GetAccountCertificateRequest(
        SpaceId spaceId,
        AccountId id
    )
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public AccountId Id { get; set; }
}

[MessageContract]
public class GetAccountCertificateResponse
{
    protected GetAccountCertificateResponse()
    {
    }

    /// <summary>
    /// The response stores the certificate object it is given, not a copy; X509Certificate2 is
    /// disposable, so whoever receives it shares that one instance.
    /// </summary>
    public GetAccountCertificateResponse(X509Certificate2 certificate)
    {
        Certificate = certificate;
    }

    [Required]
    public X509Certificate2 Certificate { get; set; }
}
