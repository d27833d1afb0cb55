// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Startup;

/// <summary>How the process was told which instance it is.</summary>
public abstract class StartUpInstanceRequest
{
}

/// <summary>An instance named on the command line, looked up in the list of instances of this machine.</summary>
public class StartUpRegistryInstanceRequest : StartUpInstanceRequest
{
    public StartUpRegistryInstanceRequest(string instanceName)
    {
        InstanceName = instanceName;
    }

    public string InstanceName { get; }
}

/// <summary>An instance given by the path of its settings file.</summary>
public class StartUpConfigFileInstanceRequest : StartUpInstanceRequest
{
    public StartUpConfigFileInstanceRequest(string configFile)
    {
        ConfigFile = configFile;
    }

    public string ConfigFile { get; }
}

/// <summary>No instance given: the default instance when there is one, else settings from the environment alone.</summary>
public class StartUpDynamicInstanceRequest : StartUpInstanceRequest
{
}
