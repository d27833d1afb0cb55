/*
 * Lists the two ways unavailable machines can be handled: no skipping, or skipping them.
 */
namespace CalvaDor.MessageContracts.Features.Projects
{
    public enum SkipMachineBehavior
    {
        None,
        SkipUnavailableMachines
    }
}
