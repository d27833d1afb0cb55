/*
 * Empty response type returned for a bulk package delete command.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class BulkDeletePackagesResponse
    {
    }
}
