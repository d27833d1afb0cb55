/*
 * Collects the names of bootstrapper service messages and the keys of their properties, grouped
 * into one nested class per message. Each nested class holds a MessageName and the property keys
 * of that message, so code that emits or reads these messages shares one spelling.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate;

public static class BootstrapperServiceMessages
{
    /// <summary>
    /// Message asking for a deployment tool: it carries the flavour under Id, and the previous
    /// version together with its diff signature.
    /// </summary>
    public static class DeploymentToolRequired
    {
        /// <summary>
        /// These are static readonly fields rather than constants, so they cannot be used as switch
        /// case labels or attribute arguments.
        /// </summary>
        public static readonly string MessageName = "deployment-tool-required";
        public static readonly string FlavourIdProperty = "Id";
        public static readonly string PrevVersion = "prev-version";
        public static readonly string PrevVersionOctoDiffSignature = "prev-sig";
    }

    public static class BootstrapperUsed
    {
        public static readonly string MessageName = "bootstrapper";
        public static readonly string BootstrapperNameProperty = "Name";
    }

    /// <summary>
    /// This message has only a name and defines no property keys.
    /// </summary>
    public static class DiffProcessFailed
    {
        public static readonly string MessageName = "diff-failed";
    }

    public static class HostPid
    {
        public static readonly string MessageName = "hostpid";
        public static readonly string PropertyName = "id";
    }

    public static class OperatingSystem
    {
        public static readonly string MessageName = "os";
        public static readonly string ArchitectureProperty = "Arch";
        public static readonly string OperatingSystemNameProperty = "Name";
        /// <summary>
        /// This key sits with the os message properties even though its name does not end in
        /// Property.
        /// </summary>
        public static readonly string SetSidAvailable = "capability_setsid";
        public static readonly string MajorVersionProperty = "MajorVersion";
        public static readonly string MinorVersionProperty = "MinorVersion";
    }
}
