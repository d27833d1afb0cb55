/*
 * Contract for running script text against a machine endpoint, supplying a set of variables and
 * writing output to a given log.
 */
using System.Collections.Generic;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Variables;

namespace CalvaDor.Orchestration.Deploy.Script
{
    public interface IScriptRunner
    {
        void RunScript(MachineEndpoint tentacleEndpoint, string script, IEnumerable<Variable> variables, ILog log);
    }
}
