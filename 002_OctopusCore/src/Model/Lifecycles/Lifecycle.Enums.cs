/*
 * Defines the lifecycle kinds, and whether retention counts days or items.
 */
namespace Octopus.Core.Model.Lifecycles
{
    public enum LifecycleType
    {
        Progression,
        EphemeralEnvironment
    }
    
    public enum RetentionPolicyUnit
    {
        Days,
        Items
    }
}
