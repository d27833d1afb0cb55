/*
 * Declares the recurring package repository cleaner actor, which receives RecurCommand messages.
 * Its constructor keeps the document store, the Lucene package repository and the shutdown token
 * in fields, and attaches a Recurrent aspect set to a 17-minute interval.
 */
using System;
using System.ComponentModel;
using NuGet.Lucene;
using Octopus.Platform.Documents;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model.Packages;
using Octopus.Platform.Diagnostics;
using CalvaDor.Communications.Recurrence;
using Octopus.Shared.Communications.Integration;
using Pipefish;
using Raven.Client;
using Raven.Client.Linq;

namespace CalvaDor.BuiltInFeed
{
    [Description("Built-in Package Repository Cleaner")]
    [WellKnownActor("Octopus.RepositoryCleaner")]
    public partial class BuiltInPackageRepositoryCleaner : Actor, IReceiveAsync<RecurCommand>
    {
        /// <summary>
        /// Interval handed to the Recurrent aspect in the constructor.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(17);

        private readonly IDocumentStore store;
        private readonly ILucenePackageRepository repository;
        private readonly ShutdownToken shutdown;
        private readonly ILog log = Log.Octopus();

        public BuiltInPackageRepositoryCleaner(IDocumentStore store, ILucenePackageRepository repository, ShutdownToken shutdown)
        {
            this.store = store;
            this.repository = repository;
            this.shutdown = shutdown;

            // The aspect is attached once per actor instance, always with the same interval.
            RegisterAspect(new Recurrent(CheckInterval));
        }
    }
}
