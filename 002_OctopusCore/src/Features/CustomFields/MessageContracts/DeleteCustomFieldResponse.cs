/*
 * Empty response sent after a custom field is deleted; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    public class DeleteCustomFieldResponse : IResponse
    {
    }
}
