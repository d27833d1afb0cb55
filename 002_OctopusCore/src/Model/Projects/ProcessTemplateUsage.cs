/*
 * Holds one usage of a process template: the template slug, the version mask constraint, a
 * disabled flag, and four separate lists of string, sensitive, package and project parameter
 * values. Setters are private, so after construction the object changes only through ChangeSlug,
 * the Add methods and AllocateUniqueSlugsIfMissing. Every slug assignment, including the one in
 * the constructor, goes through Ensure.SlugIsValid. The parameter value records supply their own
 * DeepClone, used when the usage is cloned.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Cloning.DeepCloners;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Ocl.Converters;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Core.Validation;
using System.Linq;
using CalvaDor.Extensibility.HostServices.Model;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// A process template usage is a reference to a process which gets templated and injected into a process
    /// </summary>
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ProcessTemplateUsage : IProcessElement, ICanChangeSlug, IHaveParameterValues
    {
        /// <summary>
        /// All four parameter lists start empty, so the Add methods never meet a null list.
        /// ChangeSlug runs the slug validation here too, so an invalid slug fails at construction.
        /// </summary>
        public ProcessTemplateUsage(string id, string name, string slug, string processTemplateSlug, UpgradeConstraint upgradeConstraint, bool isDisabled = false)
        {
            Id = id;
            Name = name;
            ProcessTemplateSlug = processTemplateSlug;
            UpgradeConstraint = upgradeConstraint;
            ChangeSlug(slug);
            ParameterValues = new List<StringParameterValue>();
            SensitiveParameterValues = new List<SensitiveParameterValue>();
            PackageParameterValues = new List<PackageParameterValue>();
            ProjectParameterValues = new List<ProjectParameterValue>();
            IsDisabled = isDisabled;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }
        public string Slug { get; private set; }
        public void ChangeSlug(string slug)
        {
            Ensure.SlugIsValid(slug);
            Slug = slug;
        }
        
        public string ProcessTemplateSlug { get; private set; }

        [OclName("version_mask")]
        public UpgradeConstraint UpgradeConstraint { get; private set; }

        [OclName("parameter")]
        public List<StringParameterValue> ParameterValues { get; private set; }
        public void AddParameterValue(StringParameterValue parameterValue)
        {
            ParameterValues.Add(parameterValue);
        }
        
        public List<SensitiveParameterValue> SensitiveParameterValues { get; private set; }
        public void AddSensitiveParameterValue(SensitiveParameterValue parameterValue)
        {
            SensitiveParameterValues.Add(parameterValue);
        }

        [OclName("package_parameter")]
        public List<PackageParameterValue> PackageParameterValues { get; private set; }
        public void AddPackageParameterValue(PackageParameterValue packageParameterValue)
        {
            PackageParameterValues.Add(packageParameterValue);
        }

        [OclName("project_parameter")]
        public List<ProjectParameterValue> ProjectParameterValues { get; private set; }
        public void AddProjectParameterValue(ProjectParameterValue parameterValue)
        {
            ProjectParameterValues.Add(parameterValue);
        }
        
        public bool IsDisabled { get; private set; }

        /// <summary>
        /// Collects the slugs of every other element into a case-insensitive set. For a
        /// DeploymentStep this includes the step's own slug and each of its actions' slugs. A new
        /// slug is generated only when Slug is null or empty; a slug that is already set is kept
        /// even if it clashes.
        /// </summary>
        public void AllocateUniqueSlugsIfMissing(IReadOnlyList<IProcessElement> otherElementsInProcess)
        {
            var allOtherSlugs = otherElementsInProcess.SelectMany<IProcessElement, string>(e => 
            {
                if (e is DeploymentStep step)
                {
                    var slugs = new List<string> { step.Slug };
                    slugs.AddRange(step.Actions.Select(a => a.Slug));
                    return slugs;
                }
                return new[] { e.Slug };
            }).ToHashSet(System.StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrEmpty(Slug))
            {
                // SlugGenerator derives candidates from Name and calls the predicate to find out
                // whether each candidate is already taken.
                var proposedSlug = SlugGenerator.GenerateSlug(Name, slug => allOtherSlugs.Any(otherSlug => otherSlug == slug));
                ChangeSlug(proposedSlug);
            }
        }
    }

    /// <summary>
    /// Base record for parameter values with a name; each subtype provides a DeepClone that returns
    /// its own type.
    /// </summary>
    public abstract record ProcessTemplateUsageParameterValue : IDeepCloneable<ProcessTemplateUsageParameterValue>
    {
        protected ProcessTemplateUsageParameterValue(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public abstract ProcessTemplateUsageParameterValue DeepClone();
    }

    public record StringParameterValue : ProcessTemplateUsageParameterValue, IDeepCloneable<StringParameterValue>
    {
        public StringParameterValue(string name, string value) : base(name)
        {
            Value = value;
        }

        public string Value { get; set; }

        public override StringParameterValue DeepClone()
        {
            // A copy made with an empty with expression is enough here, because both fields are
            // immutable strings.
            return this with { };
        }
    }

    public record SensitiveParameterValue : ProcessTemplateUsageParameterValue, IDeepCloneable<SensitiveParameterValue>
    {
        public SensitiveParameterValue(string name, PropertyValue value) : base(name)
        {
            // A null value throws NullReferenceException on this check before the DomainException
            // can be reached.
            if (!value.IsSensitive)
            {
                throw new Exceptions.DomainException("A sensitive parameter value must be sensitive.");
            }

            Value = value;
        }

        [DeepCloner<PropertyValueDeepCloner, PropertyValue>]
        public PropertyValue Value { get; set; }

        public override SensitiveParameterValue DeepClone()
        {
            // The PropertyValue is cloned as well, so the copy and the original never share one
            // value object.
            return this with { Value = Value.DeepClone() };
        }
    }
}
