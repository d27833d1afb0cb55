// Stand-in for the Certes ACME client library (outside code that no registry here serves): written from this program's calls.
using Certes.Acme.Resource;

namespace Certes.Acme
{
    public static class WellKnownServers
    {
        public static Uri LetsEncryptV2 { get; } = new("https://acme-v02.api.letsencrypt.org/directory");
    }

    public interface IAccountContext
    {
        Task<Account> Resource();
        Task<Account> Update(IList<string>? contact = null, bool agreeTermsOfService = false);
    }

    public interface IOrderContext
    {
        Task<IEnumerable<IAuthorizationContext>> Authorizations();
        Task<CertificateChain> Generate(CsrInfo csr, IKey key);
    }

    public interface IAuthorizationContext
    {
        Task<IChallengeContext> Http();
    }

    public interface IChallengeContext
    {
        string Token { get; }
        string KeyAuthz { get; }
        Task<Challenge> Validate();
        Task<Challenge> Resource();
    }
}

namespace Certes.Acme.Resource
{
    /// <summary>
    /// Only Contact is kept here; the library's Account also reports Status, TermsOfServiceAgreed
    /// and Orders.
    /// </summary>
    public class Account
    {
        public IList<string>? Contact { get; set; }
    }

    public enum ChallengeStatus
    {
        Pending,
        Processing,
        Valid,
        Invalid
    }

    public class AcmeError
    {
        public string? Type { get; set; }
        public string? Detail { get; set; }
    }

    public class Challenge
    {
        public ChallengeStatus? Status { get; set; }
        public AcmeError? Error { get; set; }
    }
}
