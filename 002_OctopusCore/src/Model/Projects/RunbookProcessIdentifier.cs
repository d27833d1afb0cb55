using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// Represents the unique identifier of a process, regardless of where the process is stored.
    /// </summary>
    public abstract record RunbookProcessIdentifier : IComparable, IPersistenceTypedId
    {
        /// <summary>
        /// Written as the discriminator property that the JSON converter uses to choose the
        /// concrete identifier type.
        /// </summary>
        public abstract RunbookProcessIdentifierType Type { get; }

        /// <summary>
        /// Comparison is only defined between identifiers of the same concrete type; the derived
        /// types throw for a mismatched type.
        /// </summary>
        public abstract int CompareTo(object obj);

        /// <summary>
        /// The legacy string ID exists for backwards compatibility with older parts of the code that haven't
        /// been refactored to use the new RunbookProcessIdentifier types yet. This method should not be used
        /// in new code.
        /// </summary>
        public abstract string ToLegacyStringId();
    }
}
