/*
 * Converts Git dependencies to and from OCL blocks whose optional single label holds the
 * dependency name. GetLabels emits the name only when it is not blank, and CreateInstance and
 * SetLabels read it back from that label. Name and IsPrimaryDependency are left out of the
 * serialised properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using CalvaDor.Extensibility.HostServices.Model;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class GitDependencyOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type) => type == typeof(GitDependency);

        protected override void SetLabels(Type type, OclBlock block, object target)
        {
            if (!block.Labels.Any())
            {
                return;
            }

            // A block with no label keeps the empty name given by CreateInstance; more than one
            // label throws.
            if (block.Labels.Count > 1)
            {
                throw new OclException("Git Dependency blocks can only have zero or one label");
            }

            var gitDependency = (GitDependency)target;
            gitDependency.Name = block.Labels[0];
        }

        protected override IEnumerable<string> GetLabels(object obj)
        {
            var name = ((GitDependency)obj).Name;
            return !string.IsNullOrWhiteSpace(name) ? new[] { name } : Array.Empty<string>();
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
            => base.GetProperties(type).Where(ShouldSerialize);

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            var body = (OclBlock)oclElement;
            // The first label, or an empty string when there is none, is passed to the constructor
            // as the name.
            return new GitDependency(body.Labels.Any() ? body.Labels[0] : string.Empty);
        }

        internal static bool ShouldSerialize(PropertyInfo property) =>
            property.Name switch
            {
                nameof(GitDependency.Name) => false,
                nameof(GitDependency.IsPrimaryDependency) => false,
                _ => true
            };
    }
}
