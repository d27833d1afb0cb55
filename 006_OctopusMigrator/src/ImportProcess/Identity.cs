/*
 * Records how one document in the imported data maps to the destination store: source and
 * destination ids, type, name, key, owner, and whether the destination document exists. The
 * constructor is private, so identities are created only through the static factories, and each
 * factory fills a different subset of fields. GetIdFor chooses the destination id for a new
 * document.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Extensions;
using Octopus.Shared.Util;
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Feeds;

namespace Octopus.Migrator.ImportProcess
{
    public class Identity
    {
        /// <summary>
        /// Compared case-insensitively, so "Users-Guest" counts the same as "users-guest".
        /// </summary>
        public static readonly HashSet<string> WellKnownSpecialIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Octopus.Core.Model.NuGet.BuiltInRepositoryConfiguration.SingletonId,
            Octopus.Core.Model.Security.Certificate.AzureId,
            CertificateConfiguration.GlobalId,
            Feed.BuiltIn.Value,
            "license",
            Octopus.Core.Model.Smtp.SmtpConfiguration.SingletonId,
            Team.EveryoneTeamId,
            Team.OctopusAdministratorsTeamId,
            "users-guest",
            "userroles-systemadministrator",
            "userroles-projectviewer",
            "userroles-projectcontributor",
            "userroles-projectlead",
            "userroles-projectdeployer",
            "userroles-projectinitiator",
            "userroles-environmentviewer",
            "userroles-environmentmanager",
            "userroles-packagepublisher"

        };

        /// <summary>
        /// New identities start with dependencies satisfied and not yet present in the destination.
        /// CreatedInDestination sets DestinationExists to true.
        /// </summary>
        private Identity()
        {
            DependenciesSatisfied = true;
            DestinationExists = false;
        }

        public string Name { get; private set; }
        public string Key { get; private set; }
        public string SourceId { get; set; }
        public string DestinationId { get; set; }
        public bool DestinationExists { get; set; }
        public string SourceOwnerId { get; private set; }
        public Type DocumentType { get; private set; }
        public bool DependenciesSatisfied { get; set; }

        /// <summary>
        /// Sets the destination id and the exists flag in one call, so the two change together.
        /// </summary>
        public void CreatedInDestination(string destinationId)
        {
            DestinationId = destinationId;
            DestinationExists = true;
        }

        /// <summary>
        /// Builds an identity seen only on the destination side. SourceId and SourceOwnerId are
        /// null, so ToString prints S:? and an empty owner.
        /// </summary>
        public static Identity FromDestination(string key, IRelationalTransaction transaction, IdentityMap identityMap, string destinationId, Type type, string name)
        {
            return new Identity
            {
                SourceId = null,
                DestinationId = destinationId,
                DocumentType = type,
                Name = name,
                Key = key,
                SourceOwnerId = null
            };
        }

        /// <summary>
        /// Carries both ids but, unlike the keyed overload, leaves Key and SourceOwnerId null.
        /// </summary>
        public static Identity FromDestination(string sourceId, string destinationId, Type type, string name)
        {
            return new Identity
                {
                    SourceId = sourceId,
                    DestinationId = destinationId,
                    DocumentType = type,
                    Name = name
                };
        }

        /// <summary>
        /// Takes the key and owner from keyAndOwner and the rest from the source document; id
        /// becomes DestinationId.
        /// </summary>
        public static Identity ForUnmatchedSourceDocument(ImportedDocument source, KeyAndOwner keyAndOwner, string id)
        {
            return new Identity
            {
                SourceId = source.SourceId,
                DestinationId = id,
                DocumentType = source.DocumentType,
                Name = source.Name,
                Key = keyAndOwner.Key,
                SourceOwnerId = keyAndOwner.OwnerId
            };
        }

        /// <summary>
        /// Attachments get a name built from the source id: source id "abc" gives the Name
        /// "Attachment abc".
        /// </summary>
        public static Identity ForAttachment(Type type, string sourceId, string destinationId)
        {
            return new Identity
            {
                SourceId = sourceId,
                DocumentType = type,
                DestinationId = destinationId,
                Name = "Attachment " + sourceId
            };
        }

        public override string ToString()
        {
            // Type name, key and name are passed through LimitWithEllipses with limits of 24, 40
            // and 12 to keep log lines short. A missing id prints as ?, and a missing owner prints
            // as nothing.
            return $"[{DocumentType.Name.LimitWithEllipses(24)}, K:{Key.LimitWithEllipses(40)}, N:'{Name.LimitWithEllipses(12)}', S:{SourceId ?? "?"}, D:{DestinationId ?? "?"}, O:{SourceOwnerId}]";
        }

        /// <summary>
        /// Checks run in order and the first match wins. A well-known id, an ApiKey, a Feed or an
        /// ExtensionConfiguration keeps its source id, so the allocator is invoked only when none
        /// of these apply. For example, a Feed with source id "feeds-7" stays "feeds-7", while a
        /// Project calls the allocator.
        /// </summary>
        public static string GetIdFor(IdentityMap identityMap, ImportedDocument source, Func<string> allocator)
        {
            // We keep these ones unique
            if (WellKnownSpecialIds.Contains(source.SourceId))
                return source.SourceId;

            if (source.DocumentType == typeof (ApiKey))
                return source.SourceId;

            if (source.DocumentType == typeof(Feed))
                return source.SourceId;
            
            if (source.DocumentType == typeof(ExtensionConfiguration))
                return source.SourceId;

            return allocator.Invoke();
        }
    }
}
