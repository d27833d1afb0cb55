/*
 * Adds an experiencesEnabled option to the configure command that switches the stored experiences
 * setting. When it runs, the handler opens a read-committed transaction, parses the value, then
 * loads and updates the configuration. It stores an audit event in that same transaction before
 * committing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Autofac;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Experiences;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using Serilog;

namespace CalvaDor.Experiences
{
    public class ExperiencesCommands : IContributeToConfigureCommand
    {
        private readonly ILogger log;
        /// <summary>
        /// Lazy defers resolving the stores until the option's handler actually runs.
        /// </summary>
        private readonly Lazy<IRawRelationalStore> rawRelationalStore;
        private readonly Lazy<IRawEventStore> eventStore;

        public ExperiencesCommands(ILogger logger, Lazy<IRawRelationalStore> rawRelationalStore, Lazy<IRawEventStore> eventStore)
        {
            log = logger;
            this.rawRelationalStore = rawRelationalStore;
            this.eventStore = eventStore;
        }

        public IEnumerable<ConfigureCommandOption> GetOptions()
        {
            yield return new ConfigureCommandOption("experiencesEnabled=", "Enable/disable experiences.",
                value =>
                {
                    using var tx = rawRelationalStore.Value.BeginTransaction("ExperiencesCommands", IsolationLevel.ReadCommitted);
                    // bool.Parse accepts only true or false, in any case and with surrounding
                    // spaces, and throws otherwise before anything is changed.
                    var parsedValue = bool.Parse(value);
                    var config = tx.LoadRequired<ExperiencesConfiguration>("experiences");
                    log.Information("Changing experiences from {OldValue} to {NewValue}", config.Enabled, parsedValue);
                    config.Enabled = parsedValue;
                    tx.Update(config);

                    var auditEvent = Event.Build(EventCategory.General)
                        .Append(typeof(ExperiencesConfiguration).Name.Replace("Configuration", string.Empty) + " Configuration was changed.");
                    eventStore.Value.Store(tx, auditEvent.ForModel<ExperiencesConfiguration>(config));
                    
                    // Commit comes last, so the update and its audit event are saved together. An
                    // exception before this point leaves both uncommitted.
                    tx.Commit();
                });
        }
    }

    public class ExperiencesModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ExperiencesCommands>().As<IContributeToConfigureCommand>();
        }
    }
}
