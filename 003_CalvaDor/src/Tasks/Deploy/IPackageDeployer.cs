/*
 * Declares deploying a stored package to a Tentacle endpoint, given a set of variables and an
 * activity log.
 */
namespace CalvaDor.Tasks.Deploy
{
    using System.Collections.Generic;
    using Core.Model;
    using Shared.Activities;
    using Shared.Contracts;
    using Shared.Packages;

    public interface IPackageDeployer
    {
        void Deploy(MachineEndpoint tentacleEndpoint, StoredPackage package, IEnumerable<Variable> variables, IActivityLog log);
    }
}
