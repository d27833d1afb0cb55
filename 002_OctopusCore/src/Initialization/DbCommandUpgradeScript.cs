using System;
using System.Data;
using DbUp.Engine;
using DbUp.Engine.Output;

namespace Octopus.Core.Initialization
{
    /// <summary>
    ///     Provides a point of abstraction for code based database upgrades.  Implementers will be given a <see cref="IDbCommand" /> instance
    ///     which they can use to query or change the database.
    /// </summary>
    ///  <remarks>
    /// <para>The type and namespace of this class in CalvaDor versions &gt;= 4.1.2 and &lt;= 5.0.0-alpha0013 was just <c>DbCommandUpgradeScript</c>
    ///  in the <c>Octopus.Core</c> namespace. For back-compat reasons we need to keep the namespace the same, <c>Octopus.Core</c>,
    /// but we will rename the class <c>DbCommandUpgradeScriptWithDependencies</c> as we cannot have two classes Named <c>DbCommandUpgradeScript</c>
    /// even in different namespaces. To do so isn't supported by Autofac w/o custom logic and it's not the type of use case the library caters for.
    /// </para>
    /// <para>Until 2024.4 the class was called <see cref="DbCommandExecutorUpgradeScript"/>, in order to minimize upgrade impact we rename. The back-compat
    /// support on methods hopefully won't be needed anymore given how these classes get scanned, but just to be safe.
    /// </para>
    /// </remarks>
    public abstract class DbCommandUpgradeScript : SqlScript, IDbCommandUpgradeScript
    {
        /// <summary>
        /// Uses an empty name. Scripts found by the legacy provider get their DbUp name from the
        /// resolver wrapper instead.
        /// </summary>
        protected DbCommandUpgradeScript()
            : base(string.Empty, null!)
        {
        }

        /// <summary>
        ///     A version of <see cref="Execute" /> that expects an instance of <see cref="Func{IDbCommand}" /> to be
        ///     used by the script to hook it up to an associate transaction etc as DbUp relies on.
        /// </summary>
        public abstract void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log);

        /// <summary>
        ///     Since this <see cref="SqlScript" /> is being resolved an an execute and not a query,
        ///     we shouldn't need access to the actual SQL content of the script.  To make it explicit
        ///     we throw an exception rather than returning @null.
        /// </summary>
        public sealed override string Contents
        {
            get
            {
                throw new InvalidOperationException("DbCommandUpgradeScript scripts provide an Execute(Func<IDbCommand>) method so the Contents property getter should never be called. Otherwise it indicates we are holding something wrong.");
            }
        }
    }
}
