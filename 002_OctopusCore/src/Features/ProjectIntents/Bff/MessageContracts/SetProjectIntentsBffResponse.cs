/*
 * Empty response contract that only signals the set command finished.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProjectIntents.Bff.MessageContracts
{
    [MessageContract]
    public class SetProjectIntentsBffResponse
    {
    }
}
