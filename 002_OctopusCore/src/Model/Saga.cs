/*
 * Base for saga state that carries a correlation id, which is set only at construction or
 * initialisation.
 */
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Model;

public abstract class Saga : IAmExcludedFromAuditFilterDocumentTypes
{
    protected Saga()
    {
    }

    protected Saga(CorrelationId correlationId)
    {
        CorrelationId = correlationId;
    }

    public CorrelationId CorrelationId { get; init; }
}
