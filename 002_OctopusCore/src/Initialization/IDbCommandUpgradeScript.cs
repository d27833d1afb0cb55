/*
 * A named upgrade step that runs using a command factory and writes to a DbUp upgrade log.
 */
using System;
using System.Data;
using DbUp.Engine.Output;

namespace Octopus.Core.Initialization
{
    interface IDbCommandUpgradeScript
    {
        string Name { get; }
        void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log);
    }
}
