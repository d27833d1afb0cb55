// Stand-in for the Certes ACME client library (outside code that no registry here serves): written from this program's calls.
// The ACME protocol client (which talks to a certificate authority's server) is not rebuilt here:
// this is a plain stand-in that lets the code run. Keys are real; every request that would go to
// the certificate authority fails with an AcmeException, so the task that asked reports the failure.
using Certes.Acme;

namespace Certes;

public class AcmeContext
{
    public AcmeContext(Uri directoryUri, IKey? accountKey = null)
    {
        DirectoryUri = directoryUri;
        AccountKey = accountKey ?? KeyFactory.NewKey(KeyAlgorithm.ES256);
    }

    Uri DirectoryUri { get; }
    IKey AccountKey { get; }

    public Task<IAccountContext> Account() => Task.FromException<IAccountContext>(Unreachable());

    public Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed = false) => Task.FromException<IAccountContext>(Unreachable());

    public Task<Uri> TermsOfService() => Task.FromException<Uri>(Unreachable());

    public Task<IOrderContext> NewOrder(IList<string> identifiers) => Task.FromException<IOrderContext>(Unreachable());

    AcmeException Unreachable() => new($"The ACME server at {DirectoryUri} cannot be contacted: this build carries no ACME protocol client.");
}

public class AcmeException : Exception
{
    public AcmeException(string message) : base(message)
    {
    }
}
