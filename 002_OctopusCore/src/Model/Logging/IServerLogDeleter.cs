/*
 * Deletes a correlation id's server log. Deletion options may be omitted and then default to null.
 */
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Logging
{
    public interface IServerLogDeleter
    {
        void DeleteLog(CorrelationId correlationId, DeletionOptions deletionOptions = null);
    }
}
