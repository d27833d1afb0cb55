using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Commands
{
    /// This class exists to wrap the logic/responsibility of detecting when the configured web listening
    /// has been changed, if so and the let's encrypt is still configured that should be disabled.
    /// It also allows for the optional execution of database initialization, because it is likely the database is already going to be set up.
    public interface ILetsEncryptWebListenPrefixModificationDetector
    {
        /// <summary>
        /// Determines if Lets Encrypt should be disabled and if the database should be initialized. 
        /// This method should be used if you are all ready going to initialize.
        /// </summary>
        ValueTask DisableLetsEncryptIfRequired(string[] existingListenPrefixes, string[] newListenPrefixes,
            Func<CancellationToken, ValueTask>? initializeDatabaseIfRequired = null,
            CancellationToken cancellationToken = default);
    }
}
