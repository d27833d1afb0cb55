/*
 * Produces an OAuth token string from an SMTP configuration, asynchronously and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Smtp;

namespace Octopus.Core.Util.SmtpClient
{
    public interface IOAuthTokenGenerator
    {
        Task<string> GenerateOAuthToken(SmtpConfiguration configuration, CancellationToken cancellationToken);
    }
}
