/*
 * Builds value file locations for an ArgoCD Helm source. A plain name such as values.yaml becomes
 * an absolute URL joined from repository URL, target revision, source path and file name, while
 * entries starting with $ are returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Helm;

public static class HelmSourceExtensionMethods
{
    public static string GenerateInlineValuesAbsolutePath(this ArgoCDHelmApplicationSource helmSource, string fileName) =>
        helmSource.RepositoryUrl.AddPath(helmSource.TargetRevision).AddPath(helmSource.Path).AddPath(fileName).AbsoluteUri;

    public static IEnumerable<string> GenerateValuesFilePaths(this ArgoCDHelmApplicationSource helmSource) =>
        helmSource.ValueFiles.Select(file => file.StartsWith('$') ? file : helmSource.GenerateInlineValuesAbsolutePath(file));
}
