/*
 * Declares the database-upgrade contracts: a coordinator that checks for and performs upgrades, a
 * precondition hook, and initializers for the relational store and for the store as a whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Initialization.BuiltIn;

namespace Octopus.Core.Initialization
{
    public interface IDatabaseUpgradeCoordinator
    {
        /// <summary>
        /// Checks if the database requires an upgrade.
        /// </summary>
        bool IsUpgradeRequired();
        /// <summary>
        /// Performs the database upgrade.
        /// </summary>
        DatabaseUpgradeResult Upgrade(CancellationToken cancellationToken = default);

        /// <summary>
        /// Separate from Upgrade and returns nothing, so callers get no DatabaseUpgradeResult from
        /// it.
        /// </summary>
        void FastInit(CancellationToken cancellationToken = default);
    }
}

namespace Octopus.Core.Initialization
{
    public interface IDatabaseUpgradePreCondition
    {
        /// <summary>
        /// Receives whether an upgrade is required and reports back through message; the bool
        /// result says whether the precondition holds.
        /// </summary>
        bool TryEnsurePreConditionIsSatisfied(bool isUpgradeRequired, out string message);
    }
}

namespace Octopus.Core.Initialization
{
    public interface IInitializeRelationalStore
    {
        ValueTask Initialize(RelationalStorage.IRawRelationalStore store, CancellationToken cancellationToken);
    }
}

namespace Octopus.Core.Initialization
{
    public interface IStoreInitializer
    {
        Task Initialize(CancellationToken cancellationToken);
    }
}
