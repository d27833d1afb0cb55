/*
 * Holds a hard-coded table of Octopus releases and answers version lookups against it without
 * needing any module to be loaded first. Each table entry is built from a version string and a
 * second string. Lookups work in one of three ways: they filter and sort the table by version
 * comparison, match on the major and minor numbers only, or take the highest version. Four static
 * properties pick out fixed releases by their version text. Every member reads the same static
 * array, which is filled once when the class is first used.
 */
using Octopus.Versioning;

namespace Octopus.Core.Features.Licensing;

public static class EmbeddedOctopusReleaseHistoryProviderForLicensing
{
    /// <summary>
    /// Returns the releases whose version is less than or equal to the given one, sorted ascending
    /// into a new array. For 2018.3.5 this includes 2018.3 and every lower entry but not 2018.4. A
    /// null version skips both filtering and sorting and hands back the shared table itself in
    /// declaration order, not a copy.
    /// </summary>
    public static OctopusRelease[] GetReleaseHistoryUpTo(IVersion currentVersion)
    {
        return currentVersion == null
            ? ActualFeatureReleaseHistory
            : ActualFeatureReleaseHistory.Where(x => x.Version.CompareTo(currentVersion) <= 0).OrderBy(x => x.Version).ToArray();
    }

    /// <summary>
    /// Expects a non-null version, because its Major and Minor are read directly inside the filter.
    /// </summary>
    public static OctopusRelease GetReleaseFor(IVersion currentVersion)
    {
        // Patch and pre-release parts are ignored, so any 2024.2.x build resolves to the single
        // 2024.2 entry.
        var matchingReleases = ActualFeatureReleaseHistory.Where(x => x.Version.Major == currentVersion.Major && x.Version.Minor == currentVersion.Minor).ToArray();

        // Both guards throw with a message naming the version, so by the time Single runs exactly
        // one match is left and it cannot throw.
        if (!matchingReleases.Any()) throw new Exception($"There is no release history for the Octopus version {currentVersion}. This should never happen!");
        if (matchingReleases.Length > 1) throw new Exception($"There are multiple release history records for the Octopus version {currentVersion}. This should never happen!");

        return matchingReleases.Single();
    }

    public static OctopusRelease GetMostRecentRelease()
    {
        // Picks the highest version by comparison rather than the last array entry, so a release
        // added out of order still comes back as the newest.
        return ActualFeatureReleaseHistory.OrderBy(x => x.Version).Last();
    }

    // Use the _Artifacts feature list instead of this whenever you can. We need this so that Licensing can work at startup before modules
    // are loaded to fully build the feature list
    public static readonly OctopusRelease[] ActualFeatureReleaseHistory =
    [
        new("0.0.0-local", "2011-01-01"),
        new("1.0", "2012-06-21"),
        new("1.1", "2012-10-18"),
        new("1.2", "2012-11-28"),
        new("1.3", "2013-01-19"),
        new("1.4", "2013-03-04"),
        new("1.5", "2013-03-25"),
        new("1.6", "2013-05-06"),
        new("2.0", "2013-12-19"),
        new("2.1", "2014-02-18"),
        new("2.2", "2014-02-25"),
        new("2.3", "2014-03-17"),
        new("2.4", "2014-05-14"),
        new("2.5", "2014-07-21"),
        new("2.6", "2014-12-18"),
        new("3.0", "2015-07-14"),
        new("3.1", "2015-07-14"),
        new("3.2", "2015-10-06"),
        new("3.3", "2016-02-28"),
        new("3.4", "2016-08-22"),
        new("3.5", "2016-11-01"),
        new("3.6", "2016-12-01"),
        new("3.7", "2016-12-06"),
        new("3.8", "2017-01-17"),
        new("3.9", "2017-02-14"),
        new("3.10", "2017-02-15"),
        new("3.11", "2017-02-21"),
        new("3.12", "2017-04-04"),
        new("3.13", "2017-05-03"),
        new("3.14", "2017-06-12"),
        new("3.15", "2017-07-04"),
        new("3.16", "2017-08-01"),
        new("3.17", "2017-09-07"),
        new("4.0", "2017-11-14"),
        new("4.1", "2017-12-05"),
        new("2018.1", "2018-01-23"),
        new("2018.2", "2018-02-08"),
        new("2018.3", "2018-03-06"),
        new("2018.4", "2018-04-16"),
        new("2018.5", "2018-05-14"),
        new("2018.6", "2018-06-07"),
        new("2018.7", "2018-07-17"),
        new("2018.8", "2018-08-30"),
        new("2018.9", "2018-10-24"),
        new("2018.10", "2018-12-18"),
        new("2018.11", "2019-01-03"),
        new("2018.12", "2019-01-21"),
        new("2019.1", "2019-01-29"),
        new("2019.2", "2019-02-26"),
        new("2019.3", "2019-04-02"),
        new("2019.4", "2019-04-04"),
        new("2019.5", "2019-05-07"),
        new("2019.6", "2019-07-01"),
        new("2019.7", "2019-07-08"),
        new("2019.8", "2019-08-28"),
        new("2019.9", "2019-10-08"),
        new("2019.10", "2019-10-08"),
        new("2019.11", "2019-12-10"),
        new("2019.12", "2020-01-13"),
        new("2019.13", "2020-01-14"),
        new("2020.1", "2020-02-21"),
        new("2020.2", "2020-03-10"),
        new("2020.3", "2020-06-30"),
        new("2020.4", "2020-08-17"),
        new("2020.5", "2020-10-15"),
        new("2020.6", "2021-01-04"),
        new("2021.1", "2021-03-05"),
        new("2021.2", "2021-07-07"),
        new("2021.3", "2021-11-01"),
        new("2022.1", "2021-01-17"),
        new("2022.2", "2022-02-17"),
        new("2022.3", "2022-05-23"),
        new("2022.4", "2022-08-29"),
        new("2023.1", "2022-11-07"),
        new("2023.2", "2023-02-17"),
        new("2023.3", "2023-05-18"),
        new("2023.4", "2023-08-22"),
        new("2024.1", "2023-10-31"),
        new("2024.2", "2024-02-15"),
        new("2024.3", "2024-05-15"),
        new("2024.4", "2024-09-04"),
        new("2025.1", "2024-11-07"),
        new("2025.2", "2025-02-13"),
        new("2025.3", "2025-05-29"),
        new("2025.4", "2025-09-04"),
        new("2026.1", "2025-11-20"),
        new("2026.2", "2026-02-26")
    ];

    /// <summary>
    /// Static initializers run in textual order, so these properties must stay below the table;
    /// placed above it, they would run against a null array. Each one matches on the exact version
    /// text. If no entry renders as that text, the property is null rather than throwing.
    /// </summary>
    public static OctopusRelease Octopus_1_0 { get; } = ActualFeatureReleaseHistory.FirstOrDefault(r => r.Version.ToString() == "1.0");
    public static OctopusRelease Octopus_2_0 { get; } = ActualFeatureReleaseHistory.FirstOrDefault(r => r.Version.ToString() == "2.0");
    public static OctopusRelease Octopus_3_0 { get; } = ActualFeatureReleaseHistory.FirstOrDefault(r => r.Version.ToString() == "3.0");
    public static OctopusRelease Octopus_4_0 { get; } = ActualFeatureReleaseHistory.FirstOrDefault(r => r.Version.ToString() == "4.0");
}
