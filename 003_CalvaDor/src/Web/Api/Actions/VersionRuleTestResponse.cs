/*
 * Result of testing a version rule: separate range and pre-release tag matches, plus error
 * messages, which start empty.
 */
using System.Collections.Generic;

namespace CalvaDor.Web.Api.Actions
{
    public class VersionRuleTestResponse
    {
        public VersionRuleTestResponse()
        {
            Errors = new List<string>();
        }

        public List<string> Errors { get; set; }

        public bool SatisfiesVersionRange { get; set; }

        public bool SatisfiesPreReleaseTag { get; set; }
    }
}
