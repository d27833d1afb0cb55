using System;
using System.Data;
using DbUp.Engine.Output;

namespace Octopus.Core.Initialization
{
    /// <summary>
    ///     Provides a point of abstraction for code based database upgrades.  Implementers will be given a <see cref="IDbCommand" /> instance
    ///     which they can use to query or change the database.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         The type and namespace of this class in CalvaDor versions &gt;= 4.1.2 and &lt;= 5.0.0-alpha0013 was just
    ///         <c>DbCommandUpgradeScript</c>
    ///         in the <c>Octopus.Core</c> namespace. For back-compat reasons we need to keep the namespace the same, <c>Octopus.Core</c>,
    ///         and this class still needs to support the old past signature.
    ///     </para>
    ///     <para>
    ///         NOTE: If you need to add more parameters use <see cref="DbCommandUpgradeScript" /> instead.
    ///     </para>
    /// </remarks>
    /// <inheritdoc cref="DbCommandUpgradeScript" />
    public abstract class DbCommandExecutorUpgradeScript : DbCommandUpgradeScript
    {
        /// <summary>
        /// Sealed, so subclasses can only implement the IDbCommandExecutor overload. Each call
        /// wraps the command factory in a new DbCommandExecutor.
        /// </summary>
        public sealed override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            Execute(new DbCommandExecutor(commandFactory), log);
        }

        public abstract void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log);
    }
}
