/*
 * Runs the two upgrade operations, each cancellable through its token.
 */
using System.Threading;

namespace CalvaDor.Orchestration.Calamari
{
    public interface ILocalCalamari
    {
        void UpgradeCalamari(CancellationToken cancellationToken);
        void UpgradeCalamariAzure(CancellationToken cancellationToken);
    }
}
