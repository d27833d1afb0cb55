/*
 * Supplies built-in action template logos as result-wrapped streams. A logo is requested by type
 * or id, or by major version with a fallback to the latest.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data;

namespace Octopus.Core.Features.ActionTemplates
{
    public interface IBuiltInActionTemplateLogoProvider
    {
        Task<IResult<Stream>> GetLogo(string typeOrId, CancellationToken cancellationToken);

        Task<IResult<Stream>> GetLogoForMajorWithLatestFallback(
            string typeOrId,
            int majorVersion,
            CancellationToken cancellationToken);
    }
}
