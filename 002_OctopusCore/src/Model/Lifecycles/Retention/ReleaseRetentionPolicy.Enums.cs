/*
 * Both enums pin explicit values from 0 to 2, so Count, not Default, is the zero default.
 */
namespace Octopus.Core.Model.Lifecycles.Retention
{
    public enum ReleaseRetentionPolicyType
    {
        Count = 0,
        Default = 1,
        Forever = 2
    }
    
    public enum TentacleRetentionPolicyType
    {
        Count = 0,
        Default = 1,
        Forever = 2
    }
}
