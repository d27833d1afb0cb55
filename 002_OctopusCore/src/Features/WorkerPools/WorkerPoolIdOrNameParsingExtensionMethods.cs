using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools
{
    /// <summary>
    /// Tells whether a worker pool id-or-name holds an id (the "WorkerPools-" prefix the pools' ids
    /// are allocated with) or a name. A name can be any text, so every non-empty value can be read
    /// as a name.
    /// </summary>
    public static class WorkerPoolIdOrNameParsingExtensionMethods
    {
        const string IdPrefix = "WorkerPools-";

        public static bool TryGetId(this WorkerPoolIdOrName idOrName, [NotNullWhen(true)] out WorkerPoolId? id)
        {
            id = null;
            if (string.IsNullOrWhiteSpace(idOrName.Value)) return false;
            if (!idOrName.Value.StartsWith(IdPrefix, System.StringComparison.OrdinalIgnoreCase)) return false;
            if (idOrName.Value.Length == IdPrefix.Length) return false;

            id = new WorkerPoolId(idOrName.Value);
            return true;
        }

        public static bool TryGetName(this WorkerPoolIdOrName idOrName, [NotNullWhen(true)] out WorkerPoolName? name)
        {
            name = null;
            if (string.IsNullOrWhiteSpace(idOrName.Value)) return false;

            name = new WorkerPoolName(idOrName.Value);
            return true;
        }
    }
}
