/*
 * Records which retention policy is the default; Id has a private setter, so outside code cannot
 * assign it.
 */
namespace Octopus.Core.Model
{
    public class RetentionPolicyConfiguration
    {
        public static readonly string SingleId = "RetentionPolicyConfiguration-Single";

        public string Id { get; private set; }
        public string DefaultRetentionPolicyId { get; set; }
    }
}
