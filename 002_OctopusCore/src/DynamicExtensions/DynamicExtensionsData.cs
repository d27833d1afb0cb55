/*
 * Defines the dynamic extensions data: resources checked by FluentValidation validators, and the
 * settings kept inside a single configuration document. The validator for
 * DynamicExtensionsResource uses the file and feature validators, so one call also checks every
 * nested item. DynamicExtensionsScriptsConfiguration exposes Settings by forwarding to a private
 * JsonData holder. DynamicExtensionsSettings deep-clones its scripts, features and domain lists,
 * so a copy's lists and feature option maps are new instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using FluentValidation;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Data.Model.Configuration;

namespace Octopus.Core.DynamicExtensions
{
    public class DynamicExtensionsFeaturesValuesResource
    {
        public Dictionary<string, string> Values { get; set; }
    }
    
    public class DynamicExtensionsFeaturesMetadataResource
    {
        public DynamicExtensionsFeature[] Features { get; set; }
    }

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class DynamicExtensionsResource : IDeepCloneable<DynamicExtensionsResource>, IEquatable<DynamicExtensionsResource>
    {
        public string[] ConnectDomains { get; set; }
        // the source URL of the files listed for JsFiles
        public string[] ScriptDomains { get; set; }
        public string[] ImageDomains { get; set; }
        
        public DynamicExtensionsJsFile[] JsFiles { get; set; }
        public DynamicExtensionsFeature[] Features { get; set; }

        /// <summary>
        /// Builds a validator that requires each ScriptDomains and ImageDomains entry to be
        /// non-null, and runs the nested feature and JS file validators on every element;
        /// ConnectDomains has no rule here, so null entries there pass.
        /// </summary>
        public static IValidator<DynamicExtensionsResource> CreateValidator()
        {
            var validator = new InlineValidator<DynamicExtensionsResource>();
            validator.RuleForEach(o => o.ScriptDomains).NotNull().WithMessage("{PropertyName} must not be null.");
            validator.RuleForEach(o => o.ImageDomains).NotNull().WithMessage("{PropertyName} must not be null.");
            validator.RuleForEach(o => o.Features).NotNull().SetValidator(DynamicExtensionsFeature.CreateValidator());
            validator.RuleForEach(o => o.JsFiles).NotNull().SetValidator(DynamicExtensionsJsFile.CreateValidator());
            return validator;
        }
    }

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class DynamicExtensionsJsFile : IDeepCloneable<DynamicExtensionsJsFile>, IEquatable<DynamicExtensionsJsFile>
    {
        public string Url { get; set; }
        public string SriHash { get; set; }

        /// <summary>
        /// Both fields must be non-empty; for strings, NotEmpty rejects null, empty and
        /// whitespace-only values.
        /// </summary>
        public static IValidator<DynamicExtensionsJsFile> CreateValidator()
        {
            var validator = new InlineValidator<DynamicExtensionsJsFile>();
            validator.RuleFor(o => o.Url).NotEmpty();
            validator.RuleFor(o => o.SriHash).NotEmpty();
            return validator;
        }
    }

    [GenerateIEquatable]
    public partial class DynamicExtensionsFeature : IDeepCloneable<DynamicExtensionsFeature>, IEquatable<DynamicExtensionsFeature>
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Dictionary<string, string> Options { get; set; }
        /// <summary>
        /// Default has no validation rule, so nothing checks it against the Options keys.
        /// </summary>
        public string Default { get; set; }

        public static IValidator<DynamicExtensionsFeature> CreateValidator()
        {
            var validator = new InlineValidator<DynamicExtensionsFeature>();
            validator.RuleFor(o => o.Key).NotEmpty();
            validator.RuleFor(o => o.Name).NotEmpty();
            validator.RuleFor(o => o.Description).NotEmpty();
            // Options must be non-null, which DeepClone also depends on; each entry then goes
            // through the option validator, so an entry with a blank key or value fails.
            validator.RuleFor(o => o.Options).NotNull();
            validator.RuleForEach(o => o.Options)
                .SetValidator(CreateOptionValidator());
            return validator;
        }

        /// <summary>
        /// Checks one dictionary entry as a key/value pair; it is private, and here only the
        /// feature validator uses it.
        /// </summary>
        private static IValidator<KeyValuePair<string, string>> CreateOptionValidator()
        {
            var validator = new InlineValidator<KeyValuePair<string, string>>();
            validator.RuleFor(o => o.Key).NotEmpty();
            validator.RuleFor(o => o.Value).NotEmpty();
            return validator;
        }

        /// <summary>
        /// This clone is written by hand because the class has no GenerateIDeepCloneable attribute:
        /// strings are immutable and shared, while Options is copied into a new dictionary, so
        /// editing the clone's options leaves the source intact; a null Options makes the
        /// dictionary constructor throw ArgumentNullException.
        /// </summary>
        public DynamicExtensionsFeature DeepClone()
        {
            return new DynamicExtensionsFeature
            {
                Key = Key,
                Name = Name,
                Description = Description,
                Options = new Dictionary<string, string>(Options),
                Default = Default
            };
        }
    }

    public partial class DynamicExtensionsScriptsConfiguration : ConfigurationDocument
    {
        /// <summary>
        /// Fixed identifier of the one stored document; the store's Id returns the same value, so
        /// both refer to this document.
        /// </summary>
        public static string SingletonId = "dynamic-extensions-scripts";

        /// <summary>
        /// Private holder for the persisted data; it starts with a default Settings instance, so a
        /// new document already has empty settings.
        /// </summary>
        private JsonData Json { get; } = new JsonData();

        public DynamicExtensionsScriptsConfiguration() : base(SingletonId)
        {
        }

        /// <summary>
        /// NotMapped keeps Settings out of the storage mapping; the property only forwards to
        /// Json.Settings, so reads and writes end up in the JSON holder.
        /// </summary>
        [NotMapped]
        public DynamicExtensionsSettings Settings
        {
            get { return Json.Settings; }
            set { Json.Settings = value; }
        }

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonData : IDeepCloneable<JsonData>, IEquatable<JsonData>
        {
            public DynamicExtensionsSettings Settings { get; set; } = new DynamicExtensionsSettings();
        }
    }

    [GenerateIEquatable]
    public partial class DynamicExtensionsSettings : IDeepCloneable<DynamicExtensionsSettings>, IEquatable<DynamicExtensionsSettings>
    {
        /// <summary>
        /// Each list defaults to an empty array, so a fresh settings object has no scripts,
        /// features or allowed domains instead of nulls.
        /// </summary>
        public IReadOnlyCollection<DynamicExtensionsJsFile> Scripts { get; set; } = Array.Empty<DynamicExtensionsJsFile>();

        public IReadOnlyCollection<DynamicExtensionsFeature> Features { get; set; } = Array.Empty<DynamicExtensionsFeature>();
        
        public IReadOnlyCollection<string> ConnectDomains { get; set; } = Array.Empty<string>();

        // the source URL of the files listed for JsFiles
        public IReadOnlyCollection<string> ScriptDomains { get; set; } = Array.Empty<string>();

        public IReadOnlyCollection<string> ImageDomains { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Scripts and Features are cloned element by element into new arrays. The domain lists are
        /// spread into new collections, and their strings are shared because strings are immutable.
        /// </summary>
        public DynamicExtensionsSettings DeepClone()
        {
            return new DynamicExtensionsSettings
            {
                Scripts = Scripts.Select(x => x.DeepClone())
                    .ToArray(),
                Features = Features.Select(x => x.DeepClone())
                    .ToArray(),
                ConnectDomains = [.. ConnectDomains],
                ScriptDomains = [.. ScriptDomains],
                ImageDomains = [.. ImageDomains]
            };
        }
    }
}
