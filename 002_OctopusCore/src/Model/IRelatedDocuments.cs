using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model
{
    /// <summary>
    /// Inteface for describing the entities related to the current entity.
    /// </summary>
    public interface IRelatedDocuments
    {
        /// <summary>
        /// Pairs each related document id with its type.
        /// </summary>
        IEnumerable<(string relatedDocumentId, Type type)> RelatedDocuments { get; }
    }

    
}
