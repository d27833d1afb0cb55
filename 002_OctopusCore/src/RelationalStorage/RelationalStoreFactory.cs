/*
 * Creates the Nevermore relational store on first use from the injected document maps, connection
 * string, command factory and related-document store. It also supplies JSON settings that wire
 * master-key encryption into serialisation. The store is built lazily and cached, so later reads
 * of RelationalStore return the same instance. The public static CreateJsonSerializerSettings
 * overloads let the same serialisation rules be built elsewhere, with the mappings-based one
 * layering polymorphic converters onto the base settings.
 */
using System;
using System.Collections.Generic;
using Nevermore;
using Nevermore.Mapping;
using Nevermore.RelatedDocuments;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Properties;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Model;

namespace Octopus.Core.RelationalStorage
{
    public class RelationalStoreFactory : IRelationalStoreFactory
    {
        private readonly ISqlDatabaseConnectionString connectionString;
        private readonly ISqlCommandFactory sqlCommandFactory;
        private readonly IMasterKeyEncryption masterKeyEncryption;
        private readonly Nevermore.RelatedDocuments.IRelatedDocumentStore relatedDocumentStore;
        private readonly IEnumerable<DocumentMap> mappings;
        /// <summary>
        /// Uses the default Lazy mode, so concurrent first reads run InitializeRelationalStore only
        /// once. If initialisation throws, that exception is cached and rethrown on every later
        /// access.
        /// </summary>
        private readonly Lazy<RawRelationalStore> relationalStore;

        public RelationalStoreFactory(ISqlDatabaseConnectionString connectionString,
            ISqlCommandFactory sqlCommandFactory,
            IMasterKeyEncryption masterKeyEncryption,
            Nevermore.RelatedDocuments.IRelatedDocumentStore relatedDocumentStore,
            IEnumerable<DocumentMap> mappings)
        {
            this.connectionString = connectionString;
            this.sqlCommandFactory = sqlCommandFactory;
            this.masterKeyEncryption = masterKeyEncryption;
            this.relatedDocumentStore = relatedDocumentStore;
            this.mappings = mappings;
            relationalStore = new Lazy<RawRelationalStore>(InitializeRelationalStore);
        }

        public IRawRelationalStore RelationalStore => relationalStore.Value;

        RawRelationalStore InitializeRelationalStore()
        {
            // A fresh RelationalMappings object is filled from the injected maps and given to both
            // the contract resolver and the store, so JSON handling and table mapping use the same
            // maps.
            var mappings = new RelationalMappings();
            mappings.Install(this.mappings);

            JsonSerializerSettings jsonSerializerSettings = CreateJsonSerializerSettings(mappings, masterKeyEncryption);

            // The connection string is passed as a delegate rather than a value, so the store can
            // read ExternalDatabaseConnectionString later instead of a copy taken here. The
            // application name carries the current version.
            var relationalStore = new Nevermore.RelationalStore(() => connectionString.ExternalDatabaseConnectionString,
                "Octopus " + OctopusApplication.NuGetVersion, sqlCommandFactory, mappings,
                jsonSerializerSettings, relatedDocumentStore, 20, ObjectInitialisationOptions.UseNonPublicConstructors);

            return new RawRelationalStore(relationalStore);
        }

        public static JsonSerializerSettings CreateJsonSerializerSettings(RelationalMappings relationalMappings, IMasterKeyEncryption encryption)
        {
            return CreateOctopusJsonSerializationSettings(new OctopusRelationalJsonContractResolver(relationalMappings, encryption), encryption, relationalMappings);
        }

        static JsonSerializerSettings CreateOctopusJsonSerializationSettings(IContractResolver contractResolver, IMasterKeyEncryption encryption, RelationalMappings relationalMappings)
        {
            var settings = CreateJsonSerializerSettings(contractResolver, encryption);

            // These are added after the base converters; Json.NET uses the first converter in the
            // list that can handle a type, so the base converters take precedence where both
            // match.
            settings.Converters.Add(new AccountConverter(encryption, relationalMappings));
            settings.Converters.Add(new FeedConverter(encryption, relationalMappings));
            settings.Converters.Add(new EndpointConverter(encryption));
            settings.Converters.Add(new EndpointWithMultipleAuthenticationConverter(encryption, relationalMappings));

            return settings;
        }

        public static JsonSerializerSettings CreateJsonSerializerSettings(IContractResolver contractResolver, IMasterKeyEncryption encryption)
        {
            // TypeNameHandling.Auto writes a $type entry only where the runtime type differs from
            // the declared type, using simple assembly names, so polymorphic members round-trip.
            // RoundtripKind preserves each DateTime's Kind.
            return new JsonSerializerSettings
            {
                ContractResolver = contractResolver,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                TypeNameHandling = TypeNameHandling.Auto,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
                Converters =
                {
                    new StringEnumConverter(),
                    new PropertyValueConverter(encryption),
                    new VariableConverter(encryption),
                    new VersionConverter(),
                    new OctopusVersionConverter()
                }
            };
        }
    }
}
