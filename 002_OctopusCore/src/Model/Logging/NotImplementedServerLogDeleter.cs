/*
 * Implements the server log deletion contract with a method that throws NotImplementedException on
 * every call.
 */
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Logging
{
    public class NotImplementedServerLogDeleter : IServerLogDeleter
    {
        public void DeleteLog(CorrelationId correlationId, DeletionOptions deletionOptions = null)
        {
            throw new System.NotImplementedException();
        }
    }
}
