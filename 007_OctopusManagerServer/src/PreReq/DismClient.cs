/*
 * Runs dism.exe to read the state of Windows optional features, and builds the command line that
 * would enable a given set of them. The output is read line by line. A "Feature Name" line sets
 * the current name, and each later "State" line yields a DismFeature for that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Octopus.Manager.Server.PreReq
{
    public static class DismClient 
    {
        /// <summary>
        /// Each pattern is applied to one trimmed line, so ^ and $ span the whole line. The label
        /// is matched ignoring case, but the captured state is compared exactly below.
        /// </summary>
        static readonly Regex FeatureNameRegex = new Regex(@"^Feature Name : (.*?)$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
        static readonly Regex FeatureStateRegex = new Regex(@"^State : (.*?)$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

        public static IEnumerable<DismFeature> GetFeatures()
        {
            // Because this is an iterator, dism.exe runs only when enumeration starts, and runs
            // again for each new enumeration.
            var result = ExecuteCommand("/Online /Get-Features");
            // Trimming strips the '\r' left by splitting Windows line endings on '\n', and strips
            // indentation, both of which would stop the anchored patterns from matching.
            var lines = result.Split('\n').Select(l => l.Trim());

            string currentFeature = null;
            foreach (var line in lines)
            {
                var nameMatch = FeatureNameRegex.Match(line);
                if (nameMatch.Success)
                {
                    currentFeature = nameMatch.Groups[1].Value;
                }

                if (currentFeature != null)
                {
                    var stateMatch = FeatureStateRegex.Match(line);
                    if (stateMatch.Success)
                    {
                        // This is a case-sensitive comparison, so any state text other than
                        // exactly "Enabled" maps to Disabled.
                        if (stateMatch.Groups[1].Value == "Enabled")
                        {
                            yield return new DismFeature(currentFeature, DismFeatureState.Enabled);
                        }
                        else
                        {
                            yield return new DismFeature(currentFeature, DismFeatureState.Disabled);
                        }
                    }
                }
            }
        }

        public static string GetEnableFeaturesCommandLine(string[] features)
        {
            return "DISM.exe /Online /Enable-Feature " +
                   string.Join(" ", features.Select(f => "/FeatureName:" + f)) +
                   CheckIfAllIsSupported();
        }

        static string CheckIfAllIsSupported()
        {
            // Windows Server 2012 = 6.2.x
            var version = Environment.OSVersion.Version;
            // For example, version 6.1 adds nothing, while 6.2 and 10.0 add " /ALL". The leading
            // space keeps it apart from the last /FeatureName argument.
            if (version.Major > 6 || (version.Major == 6 && version.Minor >= 2))
            {
                return " /ALL";
            }
            return "";
        }

        static string ExecuteCommand(string arguments)
        {
            return SilentProcessRunner.ExecuteCommand("dism.exe", arguments);
        }
    }

    public class DismFeature
    {
        readonly string featureName;
        readonly DismFeatureState state;

        public DismFeature(string featureName, DismFeatureState state)
        {
            this.featureName = featureName;
            this.state = state;
        }

        public DismFeatureState State => state;

        public string FeatureName => featureName;
    }
}
