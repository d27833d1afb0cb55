namespace Octopus.Core.Resources
{
    /// <summary>
    /// Serialized form of MachineHealthCheckPolicy. Both script policies are created empty.
    /// </summary>
    public class MachineHealthCheckPolicyResource
    {
        public MachineScriptPolicyResource PowerShellHealthCheckPolicy { get; set; } = new();
        public MachineScriptPolicyResource BashHealthCheckPolicy { get; set; } = new();
        public TimeSpan? HealthCheckInterval { get; set; }
        public string? HealthCheckCron { get; set; }
        public string? HealthCheckCronTimezone { get; set; }
        public HealthCheckType HealthCheckType { get; set; }
    }
}
