using System;
using System.Linq;
using FluentValidation;
using Nevermore;
using Octopus.Data.Model;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.TinyTypes;

namespace Octopus.Migrator.DocumentImporters
{
    /// <summary>
    /// Imports one document type by convention: a document is matched on its name (or, with
    /// SpecialIds, on its id), read from the export, validated with TValidator and inserted or
    /// updated in the destination transaction. Importers override the steps that differ.
    /// </summary>
    public abstract class ConventionBasedImporter<TDocument, TValidator> : IImporter<TDocument>
        where TDocument : class, IId<object> // string ids and the typed ids (ReleaseId, UserId, VariableSetIdentifier, ...) alike
        where TValidator : IValidator<TDocument>
    {
        // Set by the container (MigratorModule autowires importer properties), which builds the validator with what it needs.
        public TValidator Validator { protected get; set; }
        bool matchOnIds;

        /// <summary>
        /// Set by importers whose source documents always replace the destination's, even when
        /// overwrites are off.
        /// </summary>
        protected bool ForceOverwrite { get; set; }

        protected ILogWithContext Log { get; } = Octopus.Shared.Diagnostics.Log.Octopus();

        public Type Type => typeof(TDocument);

        /// <summary>
        /// Documents with fixed, well-known ids are matched on those ids instead of on their names.
        /// </summary>
        protected void SpecialIds()
        {
            matchOnIds = true;
        }

        public virtual bool Filter(ImportedDocument source, ImportContext context)
        {
            return true;
        }

        public virtual KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner
            {
                Key = matchOnIds ? source.SourceId : source.Name ?? source.SourceId,
                OwnerId = null
            };
        }

        public virtual string GetKeyForDestination(IRelationalTransaction transaction, TDocument destinationDocument)
        {
            if (matchOnIds)
                return destinationDocument.Id?.ToString();
            return destinationDocument is INamed named && named.Name != null ? named.Name : destinationDocument.Id?.ToString();
        }

        /// <summary>
        /// Skips documents whose dependencies were not found, keeps a matched destination document
        /// when overwrites are off, and otherwise writes the converted document under the id the
        /// identity map chose for it.
        /// </summary>
        public void Import(ImportedDocument document, ImportContext context)
        {
            var typeName = typeof(TDocument).Name;
            var identity = context.IdentityMap.Lookup(document);
            if (!identity.DependenciesSatisfied)
            {
                Log.WarnFormat("  Skipping {0} '{1}' ({2}) because its dependencies were not satisfied", typeName, document.Name, document.SourceId);
                context.Result.Increment(ReplaceStatus.MissingDependencies, typeName);
                return;
            }

            var existing = GetExistingItem(document, context, identity);
            if (existing != null && context.ExistingDocumentAction == ExistingDocumentAction.Skip && !ForceOverwrite)
            {
                Log.VerboseFormat("  {0} '{1}' ({2}) skipped because no overwrites selected", typeName, document.Name, document.SourceId);
                context.Result.Increment(ReplaceStatus.SkippedNoOverwrite, typeName);
                return;
            }

            TDocument converted;
            try
            {
                converted = Convert(document, context, identity.DestinationId, existing);
            }
            catch (MissingDependencyException e)
            {
                Log.WarnFormat("  Skipping {0} '{1}' ({2}) because it is missing {3}", typeName, document.Name, document.SourceId, e.Dependency);
                context.Result.Increment(ReplaceStatus.MissingDependencies, typeName);
                return;
            }

            if (converted == null)
            {
                context.Result.Increment(ReplaceStatus.SkippedNull, typeName);
                return;
            }

            var validation = Validator.Validate(converted);
            if (!validation.IsValid)
                throw new ControlledFailureException(string.Join(Environment.NewLine, validation.Errors.Select(e => e.ErrorMessage)));

            if (existing != null)
            {
                context.Transaction.Update(converted);
                context.Result.Increment(ReplaceStatus.Updated, typeName);
            }
            else
            {
                context.Transaction.Insert(converted, identity.DestinationId);
                context.Result.Increment(ReplaceStatus.Created, typeName);
            }
            identity.CreatedInDestination(converted.Id?.ToString());
        }

        /// <summary>
        /// Remaps an optional reference of the source document; a reference with no destination
        /// counterpart is logged as a warning and becomes null.
        /// </summary>
        protected string RemapOrLogWarning(ImportContext context, string id, string sourceId)
        {
            var remapped = context.IdentityMap.RemapOptional(id);
            if (id != null && remapped == null)
                Log.WarnFormat("  {0} '{1}' refers to '{2}', which was not found in the destination", typeof(TDocument).Name, sourceId, id);
            return remapped;
        }

        protected TId RemapOrLogWarning<TId>(ImportContext context, TId id, string sourceId) where TId : TinyType<string>
        {
            var remapped = context.IdentityMap.RemapOptional(id);
            if (id != null && remapped == null)
                Log.WarnFormat("  {0} '{1}' refers to '{2}', which was not found in the destination", typeof(TDocument).Name, sourceId, id.Value);
            return remapped;
        }

        /// <summary>
        /// The destination document the source was matched to, or null when it is new.
        /// </summary>
        protected virtual TDocument GetExistingItem(ImportedDocument document, ImportContext context, Identity identity)
        {
            // A newly allocated id has no row yet, so the load finds nothing for new documents.
            return identity.DestinationId == null ? null : context.Transaction.Load<TDocument>(identity.DestinationId);
        }

        /// <summary>
        /// Reads the source document as TDocument and gives it the destination id. The existing
        /// destination document is replaced by it as a whole; importers that keep parts of the
        /// existing document merge them in their own Convert.
        /// </summary>
        protected virtual TDocument Convert(ImportedDocument source, ImportContext context, string id, TDocument existing)
        {
            var converted = source.As<TDocument>();
            if (converted == null)
                return null;
            var idProperty = converted.GetType().GetProperty(nameof(IId.Id));
            object newId = id ?? existing?.Id?.ToString();
            // A typed id (a tiny type over the string) is built from the string; an abstract one keeps the id read from the source.
            if (newId != null && idProperty != null && idProperty.PropertyType != typeof(string))
                newId = idProperty.PropertyType.IsAbstract ? null : Activator.CreateInstance(idProperty.PropertyType, newId);
            if (newId != null)
                idProperty?.GetSetMethod(true)?.Invoke(converted, new object[] { newId });
            return converted;
        }
    }
}
