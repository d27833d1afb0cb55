/*
 * Contract for finding where custom field values are in use, given their canonical ids; the result
 * is returned asynchronously and can be cancelled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.CustomFields
{
    public interface ICustomFieldValueUsageService
    {
        Task<CustomFieldValueUsages> FindUsagesForCustomFieldValues(
            IEnumerable<string> customFieldValueCanonicalIds, CancellationToken cancellationToken);
    }
}
