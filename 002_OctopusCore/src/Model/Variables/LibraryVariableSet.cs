/*
 * Models a named library variable set within a space, with Description and Templates kept together
 * in one JSON-backed object and the rest as plain properties. Change methods update state from
 * outside the class, trimming names and checking description length on the way in. Import and
 * Export convert to and from LibraryVariableSetExport, deep-cloning the templates so the two
 * objects share no parameter instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables.Events;
using Octopus.Core.Resources;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Variables
{
    [DisplayName("Library Variable Set")]
    [UniqueConstraint("LibraryVariableSetNameUniquePerSpace", "A library variable set or script module with this name already exists. Please choose a different name.", nameof(Name), nameof(SpaceId))]
    [GenerateIExportable]
    public partial class LibraryVariableSet : Aggregate, IHaveVariables, INamed, IDocument, IHaveTemplates, ICanChangeSpace, IMayHaveSpace, IExportable<LibraryVariableSet, LibraryVariableSetExport>
    {
        /// <summary>
        /// Backing store for Description and Templates; EF Core maps it as a single column through
        /// LibraryVariableSetEntityTypeConfiguration.
        /// </summary>
        JsonColumn Json { get; set; } = new ();

        [JsonConstructor]
        protected LibraryVariableSet(string id, string name, SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
            Name = name.Trim();
            // Replaces the initializer's instance, so a set built by this constructor starts with
            // no description and an empty template list.
            Json = new JsonColumn();
            Templates = new List<ActionTemplateParameter>();
        }

        public LibraryVariableSet(SpaceId spaceId, string name, LibraryVariableSetId id) : this(id.Value, name, spaceId) { }

        public string Id { get; internal set; }
        public string Name { get; private set; }
        [NotMapped]
        public string? Description { get => Json.Description; private set => Json.Description = value; }
        /// <summary>
        /// Derived from Id on every read; the setter ignores its value, so the assignment in the
        /// import constructor has no effect.
        /// </summary>
        public string VariableSetId { get => VariableSet.GetIdStringForOwner(Id); private set { } }
        public SpaceId SpaceId { get; private set; }
        public VariableSetContentType ContentType { get; private set; }
        [NotMapped]
        [ExportableProperty(ConverterType = typeof(TemplatesPropertyConverter))]
        public IReadOnlyList<ActionTemplateParameter> Templates
        {
            get => Json.Templates;
            // Copies the incoming sequence into a new list, so later changes to the caller's
            // collection do not reach the stored templates.
            private set => Json.Templates = value.ToList();
        }
        public int Version { get; private set; }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
        
        public void ChangeName(string name)
        {
            Name = name.Trim();
        }

        public void ChangeDescription(string? description)
        {
            var trimmedDescription = description?.Trim() ?? string.Empty;
            // Checked after trimming and null-to-empty conversion: null stores an empty string,
            // and 10,240 characters plus surrounding spaces still pass.
            if (trimmedDescription.Length > 10240)
            {
                throw new DomainException($"Description must not exceed {10240} characters.");
            }

            Description = trimmedDescription;
        }

        public void ChangeContentType(VariableSetContentType contentType)
        {
            ContentType = contentType;
        }

        public void IncrementVersion()
        {
            // Changes only when this is called; none of the other change methods bump it.
            Version++;
        }

        public void ChangeTemplates(IReadOnlyList<ActionTemplateParameter> templates)
        {
            Templates = templates.ToList();
        }
        
        public override void RaiseDeleted()
        {
            // Raising again while a deletion event is still in DomainEvents adds no second
            // LibraryVariableSetDeletedDomainEvent.
            if (DomainEvents.Any(e => e is LibraryVariableSetDeletedDomainEvent))
            {
                return;
            }

            DomainEvents.Raise(new LibraryVariableSetDeletedDomainEvent(this));
        }
        /// <summary>
        /// Used by Import; Json comes from its property initializer because this constructor does
        /// not chain to the others.
        /// </summary>
        LibraryVariableSet(LibraryVariableSetExport input)
        {
            this.Id = input.Id;
            this.Name = input.Name;
            this.Description = input.Description;
            this.VariableSetId = input.VariableSetId;
            this.SpaceId = input.SpaceId;
            this.ContentType = input.ContentType;
            this.Templates = TemplatesPropertyConverter.Import(input.Templates);
            this.Version = input.Version;
            this.LastModified = input.LastModified;
        }

        public static LibraryVariableSet Import(LibraryVariableSetExport other) => new LibraryVariableSet(other);

        public LibraryVariableSetExport Export() => new LibraryVariableSetExport(this);

        public class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string? Description { get; set; }

            /// <summary>
            /// Clones each template as well, so the copy shares no ActionTemplateParameter
            /// instances with the original.
            /// </summary>
            public JsonColumn DeepClone() => new JsonColumn() { Description = Description, Templates = Templates.Select(x => x.DeepClone()).ToList() };

            public List<ActionTemplateParameter> Templates { get; set; } = new();
        }
    }
}
