// The Calamari package chosen for one platform (its flavour, package id and executable file name): written from its callers (DeploymentPackageResolver, CalamariPackageVersion, the bootstrapper script generators).
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

public class CalamariPackage
{
    public CalamariPackage(CalamariFlavour flavour, string id, string executable)
    {
        Flavour = flavour;
        Id = id;
        Executable = executable;
    }

    public CalamariFlavour Flavour { get; }
    public string Id { get; }
    public string Executable { get; }

    /// <summary>
    /// The program that starts the executable, put before its path in the bootstrapper scripts: a
    /// framework-dependent build (a .dll entry file) runs under dotnet, as the SSH command factory
    /// launches its generic packages; a platform build (Calamari, Calamari.exe) runs by itself.
    /// </summary>
    public string Launcher => Executable.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? "dotnet" : "";
}
