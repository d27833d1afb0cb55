/*
 * Pairs each source in an Argo CD Application's spec with the status data at the same position:
 * its parsed source type, its index and its sync revision. The status arrays are matched to
 * sources by position only when their length equals the spec's source count. When the lengths
 * differ, every source gets null for that field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Domain
{
    public static class ApplicationExtensionMethods
    {
        public static IReadOnlyCollection<ApplicationSourceWithMetadata> GetSourcesWithMetadata(this Application application)
        {
            // A length mismatch means positions cannot be lined up, so the whole array is ignored
            // rather than misaligned; for example, 2 sources with 1 source type give a null type
            // for both sources.
            var sourceTypesAreValid = application.Spec.Sources.Count == application.Status.SourceTypes.Count;
            var syncRevisionsAreValid = application.Spec.Sources.Count == application.Status.Sync.Revisions.Length;
            return application.Spec.Sources
                              .Select((s, i) =>
                               {
                                   var sourceType = sourceTypesAreValid ? ParseToEnum(application.Status.SourceTypes[i]) : null;
                                   var syncRevision = syncRevisionsAreValid ? application.Status.Sync.Revisions[i] : null;
                                   return new ApplicationSourceWithMetadata(s, sourceType, i, syncRevision);
                               })
                              .ToArray();
        }

        static SourceType? ParseToEnum(string? sourceTypeString)
        {
            // A null or empty status entry counts as Directory. Other text is matched to the enum
            // ignoring case, and text that matches no enum value yields null.
            if (sourceTypeString.IsNullOrEmpty()) return SourceType.Directory;
            return Enum.TryParse<SourceType>(sourceTypeString, true, out var result) ? result : null;
        }
    }

    public class ApplicationSourceWithMetadata
    {
        public ApplicationSourceWithMetadata(ApplicationSource source, SourceType? sourceType, int index, string? syncRevision)
        {
            Source = source;
            SourceType = sourceType;
            Index = index;
            SyncRevision = syncRevision;
        }

        public ApplicationSource Source { get; }
        public SourceType? SourceType { get; }
        public int Index { get; }
        public string? SyncRevision { get; }
    }
}
