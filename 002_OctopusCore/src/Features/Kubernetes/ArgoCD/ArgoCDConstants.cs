using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

/// <summary>
/// Fixed names of the Argo CD integration: the Kubernetes kind of an application, the files an
/// application's repository may hold its manifests in, and the annotations that scope an
/// application to a project and environment.
/// </summary>
public static class ArgoCDConstants
{
    public static readonly (string Group, string Version, string Kind) ArgoCDApplicationGvk = ("argoproj.io", "v1alpha1", "Application");

    public static readonly IReadOnlyCollection<string> SupportedAppFileExtensions = [".yaml", ".yml", ".json"];

    public static class Annotations
    {
        public const string Prefix = "argo.octopus.com/";
        public const string Project = Prefix + "project";
        public const string Environment = Prefix + "environment";
        public const string Tenant = Prefix + "tenant";

        /// <summary>
        /// A project annotation counts whether it scopes the whole application
        /// ("argo.octopus.com/project") or one named source ("argo.octopus.com/project.source").
        /// </summary>
        public static bool ContainsOctopusProjectAnnotationKey(IReadOnlyDictionary<string, string>? annotations)
            => ContainsKeyFor(annotations, Project);

        public static bool ContainsOctopusEnvironmentAnnotationKey(IReadOnlyDictionary<string, string>? annotations)
            => ContainsKeyFor(annotations, Environment);

        static bool ContainsKeyFor(IReadOnlyDictionary<string, string>? annotations, string key)
            => annotations != null && annotations.Keys.Any(k => k.Equals(key, StringComparison.Ordinal) || k.StartsWith(key + ".", StringComparison.Ordinal));
    }
}
