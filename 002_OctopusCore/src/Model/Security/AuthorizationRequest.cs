/*
 * What a caller asks permission for: the caller's groups and the ids of the documents the request
 * concerns. IsRegarding checks whether those ids cover a given set of documents.
 */
using System;
using System.Linq;

namespace Octopus.Core.Model.Security
{
    public class AuthorizationRequest
    {
        private readonly string[] groups;
        private readonly string[] regardingDocumentIds;

        public AuthorizationRequest(string[] groups, string[] regardingDocumentIds)
        {
            this.groups = groups;
            this.regardingDocumentIds = regardingDocumentIds;
        }

        public string[] Groups
        {
            get { return groups; }
        }

        public string[] RegardingDocumentIds
        {
            get { return regardingDocumentIds; }
        }

        public bool IsRegarding(params string[] requiredDocuments)
        {
            // Ids ending in "-*" are wildcards, and dropping the '*' gives a prefix, so
            // "Projects-*" covers "Projects-12". Null ids are ignored.
            var wildcardDocuments = RegardingDocumentIds.Where(d => d != null).Where(d => d.EndsWith("-*", StringComparison.OrdinalIgnoreCase)).Select(d => d.Substring(0, d.Length - 1)).ToList();

            // True when every required id is either listed exactly (a case-sensitive Except) or
            // starts, ignoring case, with a wildcard prefix. With no required ids the result is
            // true.
            return requiredDocuments.Except(RegardingDocumentIds).Where(document =>
            {
                foreach (var allowedPrefix in wildcardDocuments)
                {
                    if (document.StartsWith(allowedPrefix, StringComparison.OrdinalIgnoreCase)) return false;
                }
                return true;
            }).Count() == 0;
        }
    }
}
