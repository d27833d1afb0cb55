/*
 * Holds a target's reported operating system and shell details, with each string defaulting to
 * "Unknown", and passes Name and Version to OperatingSystemDeprecationCheck. An unset "Unknown"
 * version fails to parse there, so it yields no warning.
 */
namespace Octopus.Core.Model.Environments
{
    public class OperatingSystemDetails
    {
        public static string UnknownValue = "Unknown";

        public OperatingSystemDetails()
        {
        }

        public string Name { get; set; } = UnknownValue;
        public string Version { get; set; } = UnknownValue;
        public string ShellName { get; set; } = UnknownValue;
        public string ShellVersion { get; set; } = UnknownValue;
        public string Architecture { get; set; } = UnknownValue;
        public bool? IsRunningInContainer { get; set; }

        public string? GetDeprecationWarning()
        {
            return OperatingSystemDeprecationCheck.GetDeprecationWarning(this.Name, this.Version);
        }
    }
}
