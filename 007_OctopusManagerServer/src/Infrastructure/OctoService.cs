/*
 * Holds a service's executable path and instance name; both can be changed after construction.
 */
namespace Octopus.Manager.Server.Infrastructure
{
    public class OctoService
    {
        public OctoService(string pathToCalvaDorExe, string instanceName)
        {
            Executable = pathToCalvaDorExe;
            InstanceName = instanceName;
        }

        public string Executable { get; set; }

        public string InstanceName { get; set; }
    }
}
